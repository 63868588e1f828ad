import { useSyncExternalStore } from "react";

let appName = import.meta.env.VITE_APP_NAME ?? "App";
const listeners = new Set<() => void>();

export function setAppName(name: string) {
  appName = name;
  listeners.forEach((l) => l());
}

export function useAppName() {
  return useSyncExternalStore((l) => (listeners.add(l), () => listeners.delete(l)), () => appName);
}
