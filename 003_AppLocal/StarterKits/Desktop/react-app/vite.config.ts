import { defineConfig } from "vite";
import react from "@vitejs/plugin-react";

// Relative asset paths, so the built index.html loads from the file system in Electron.
export default defineConfig({ base: "./", plugins: [react()], resolve: { alias: { "@": new URL("./src", import.meta.url).pathname } } });
