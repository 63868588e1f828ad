// Runs the react-app's dev server (npm run dev) in the current folder and reports on stdout, one
// JSON object a line, what NodeProcessAccessor reads:
//   {"type":"started","url":"http://localhost:5173"}   the dev server's local URL
//   {"type":"vite-error","message":"..."}              a dev server error
//   {"type":"diagnostics","diagnostics":[...]}         a full TypeScript snapshot after each check
// The dev server's own lines are passed through as they come.
const { spawn } = require('child_process');
const { loadTypeScript, configPaths, errorsOf } = require('./ts-diagnostics.cjs');

const cwd = process.cwd();
const send = obj => process.stdout.write(JSON.stringify(obj) + '\n');
const stripAnsi = s => s.replace(/\x1B\[[0-9;]*[A-Za-z]/g, '');
const viteErrorRx = /(Internal server error|Pre-transform error|error when starting dev server|Failed to resolve import)/i;

const child = spawn(process.platform === 'win32' ? 'npm.cmd' : 'npm', ['run', 'dev'], {
  cwd,
  env: process.env,
  shell: process.platform === 'win32',
  stdio: ['ignore', 'pipe', 'pipe'],
});

let watching = false;
function onLine(raw) {
  process.stdout.write(raw + '\n');
  const line = stripAnsi(raw);
  const local = /Local:\s+(https?:\/\/\S+)/.exec(line);
  if (local) {
    send({ type: 'started', url: local[1].replace(/\/+$/, '') });
    if (!watching) {
      watching = true;
      watchTypeScript();
    }
  } else if (viteErrorRx.test(line)) {
    send({ type: 'vite-error', message: line.trim() });
  }
}

for (const stream of [child.stdout, child.stderr]) {
  let buffer = '';
  stream.setEncoding('utf8');
  stream.on('data', chunk => {
    buffer += chunk;
    const lines = buffer.split(/\r?\n/);
    buffer = lines.pop();
    lines.forEach(onLine);
  });
  stream.on('end', () => { if (buffer) onLine(buffer); });
}

// One watch program per tsconfig; every check sends the combined snapshot of all of them.
function watchTypeScript() {
  let ts;
  try {
    ts = loadTypeScript(cwd);
  } catch (err) {
    send({ type: 'diagnostics', diagnostics: [{ category: 'error', message: 'TypeScript could not be loaded: ' + err.message }] });
    return;
  }
  const latest = new Map();
  for (const configPath of configPaths(ts, cwd)) {
    const host = ts.createWatchCompilerHost(configPath, { noEmit: true }, ts.sys,
      ts.createSemanticDiagnosticsBuilderProgram, () => {}, () => {});
    host.afterProgramCreate = builder => {
      latest.set(configPath, errorsOf(ts, ts.getPreEmitDiagnostics(builder.getProgram())));
      send({ type: 'diagnostics', diagnostics: [].concat(...latest.values()) });
    };
    ts.createWatchProgram(host);
  }
}

child.on('exit', code => process.exit(code === null ? 1 : code));
for (const signal of ['SIGINT', 'SIGTERM']) {
  process.on(signal, () => { child.kill(signal); process.exit(0); });
}
