// Shared by the runner scripts: TypeScript diagnostics of a react-app folder as plain objects
// ({filePath, line, column, code, category, message}), with the project's own typescript package.
const path = require('path');

function loadTypeScript(cwd) {
  return require(require.resolve('typescript', { paths: [cwd] }));
}

// The tsconfig file to check: the folder's tsconfig.json, if any.
function configPaths(ts, cwd) {
  const root = ts.findConfigFile(cwd, ts.sys.fileExists, 'tsconfig.json');
  return root ? [root] : [];
}

function toPlain(ts, d) {
  const out = {
    filePath: d.file ? path.resolve(d.file.fileName) : null,
    line: null,
    column: null,
    code: 'TS' + d.code,
    category: ts.DiagnosticCategory[d.category].toLowerCase(),
    message: ts.flattenDiagnosticMessageText(d.messageText, '\n'),
  };
  if (d.file && typeof d.start === 'number') {
    const pos = d.file.getLineAndCharacterOfPosition(d.start);
    out.line = pos.line + 1;
    out.column = pos.character + 1;
  }
  return out;
}

// Errors only: warnings and suggestions do not fail a typecheck.
function errorsOf(ts, diagnostics) {
  return diagnostics.filter(d => d.category === ts.DiagnosticCategory.Error).map(d => toPlain(ts, d));
}

module.exports = { loadTypeScript, configPaths, errorsOf };
