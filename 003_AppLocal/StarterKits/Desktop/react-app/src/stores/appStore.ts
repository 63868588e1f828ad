const appName: string = import.meta.env.VITE_APP_NAME ?? "App";

export function useAppName() {
  return appName;
}
