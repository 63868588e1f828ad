// Calls the backend's managers: POST {VITE_API_URL}/api/{Manager}/{Method} with the request as JSON.
export interface ApiClientRequestOptions {
  signal?: AbortSignal;
}

const baseUrl = (import.meta.env.VITE_API_URL ?? "").replace(/\/$/, "");

async function post(className: string, methodName: string, request: unknown, options?: ApiClientRequestOptions) {
  const response = await fetch(`${baseUrl}/api/${className}/${methodName}`, {
    method: "POST",
    headers: { "Content-Type": "application/json" },
    body: request === undefined ? undefined : JSON.stringify(request),
    signal: options?.signal,
  });
  if (!response.ok) throw new Error(`${className}.${methodName} failed: ${response.status}`);
  return response;
}

async function invokeMethod<T>(_serviceName: string, className: string, methodName: string, request: unknown, options?: ApiClientRequestOptions): Promise<T> {
  const response = await post(className, methodName, request, options);
  return (response.status === 204 ? undefined : await response.json()) as T;
}

/** Reads a stream of JSON lines, handing each object to onData. */
async function streamMethod<T>(_serviceName: string, className: string, methodName: string, request: unknown, onData: (chunk: T) => void, options?: ApiClientRequestOptions): Promise<void> {
  const response = await post(className, methodName, request, options);
  const reader = response.body!.getReader();
  const decoder = new TextDecoder();
  let buffer = "";
  for (;;) {
    const { done, value } = await reader.read();
    buffer += decoder.decode(value, { stream: !done });
    const lines = buffer.split("\n");
    buffer = done ? "" : lines.pop()!;
    lines.filter((l) => l.trim()).forEach((l) => onData(JSON.parse(l) as T));
    if (done) return;
  }
}

export default { invokeMethod, streamMethod };
