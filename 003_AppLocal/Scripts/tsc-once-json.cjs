// Type-checks the react-app in the current folder once and prints one NDJSON line:
// {"type":"diagnostics","diagnostics":[{filePath,line,column,code,category,message}]}.
const { loadTypeScript, configPaths, errorsOf } = require('./ts-diagnostics.cjs');

const cwd = process.cwd();
try {
  const ts = loadTypeScript(cwd);
  const diagnostics = [];
  for (const configPath of configPaths(ts, cwd)) {
    const config = ts.getParsedCommandLineOfConfigFile(configPath, { noEmit: true }, { ...ts.sys, onUnRecoverableConfigFileDiagnostic: () => {} });
    if (!config) continue;
    const program = ts.createProgram({ rootNames: config.fileNames, options: { ...config.options, noEmit: true }, projectReferences: config.projectReferences });
    diagnostics.push(...errorsOf(ts, [...config.errors, ...ts.getPreEmitDiagnostics(program)]));
  }
  process.stdout.write(JSON.stringify({ type: 'diagnostics', diagnostics }) + '\n');
} catch (err) {
  process.stderr.write(String(err && err.stack || err) + '\n');
  process.exitCode = 1;
}
