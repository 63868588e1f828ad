/*
 * Runs the bundled Node toolchain on the app's behalf. It finds node, npm and npx under the newest
 * node-v* folder in the user profile's Tools/node directory, then builds ProcessStartInfo objects
 * that put that folder first on PATH. It uses them to start npm, npx, node scripts, Electron and
 * mermaid-cli as child processes. RunFrontendAsync starts frontend-runner.cjs and turns its output
 * lines into a stream of typed events. EnsureDependenciesAndTypecheckAsync runs a one-shot
 * TypeScript script and maps its JSON diagnostics into a result. Both first check the tools and
 * run npm install when NeedsInstall asks for it.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.BuildRun;
using System.Text.RegularExpressions;

namespace App.Local.Accessors;

/// <summary>
/// Holds no instance state. The instance methods only use the static helpers, and the protected
/// static helpers are also open to derived types. Tool paths are looked up again on every call
/// rather than cached, so a change to the Tools/node folder takes effect on the next call.
/// </summary>
public class NodeProcessAccessor
{
    // Strip ANSI escape sequences so "frontend" contains node's own text.
    private static readonly Regex AnsiRx =
        new(@"\x1B\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);

    // Match an HTTP(S) URL in one substring pass.
    private static readonly Regex HttpUrlRx =
        new(@"https?:\/\/[^\s""'<>]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Expand these if your dev UI prints different "success" lines.
    private static readonly string[] SuccessMarkers = new[]
    {
        "Found 0 errors",                // TypeScript watcher
        "No issues found",               // ESLint
        "VITE v",                        // VITE success banner after errors
        "ready in",                      // VITE
        "compiled successfully",         // CRA
        "hmr update",                    // HMR
        "build completed",               // generic
    };

    /// <summary>
    /// Matches a row such as "src/App.tsx:12:5 error Missing semicolon": a line that starts with a
    /// non-space character, contains :line:column, then whitespace and the word error or warning.
    /// The position is not pulled out; the whole trimmed line becomes the error message.
    /// </summary>
    private static readonly Regex EslintRowRx =
    new(@"^[^\s].*?:\d+:\d+\s+(error|warning)\b.*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Needs the "[plugin: vite:checker]" tag followed later on the same line by a TS code of three
    /// to five digits (for example TS2322), "TypeScript error" or "problems found". The tag alone
    /// does not match.
    /// </summary>
    private static readonly Regex ViteCheckerRx =
    new(@"\[plugin:\s*vite:checker\].*?(TS\d{3,5}|TypeScript error|problems found)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Anchored at the start after optional spaces, so "compiling..." matches but "done compiling"
    /// does not. A match in RunFrontendAsync clears the per-cycle errors and re-arms success
    /// detection.
    /// </summary>
    private static readonly Regex RecompileStartRx =
        new(@"^\s*(file change detected|compiling|building|bundle|bundling|hmr update|vite v\d|restarting dev server)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unanchored, so "hmr update" anywhere in a line counts. It only produces a hot-reload event
    /// after the runner has reported its start.
    /// </summary>
    private static readonly Regex HotReloadLineRx =
        new(@"hmr update", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Starts psi and buffers both streams line by line. It polls HasExited every 50 ms so that a
    /// cancellation can kill the whole tree before the method returns. A failed start gives Started
    /// = false and ExitCode -1, and cancellation returns whatever output was gathered instead of
    /// throwing. Callers in this class read only ExitCode, Stdout and Stderr.
    /// </summary>
    private static async Task<ProcResult> RunProcessAndCaptureAsync(ProcessStartInfo psi, CancellationToken cancellationToken)
    {
        // Redirect both streams
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        // Disposed when the method returns. The kills below target the entire tree, so children
        // started through cmd.exe or npm end as well.
        using var p = new Process { StartInfo = psi };

        // Each builder is appended to only from its own stream's DataReceived handler.
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        try
        {
            // Start returning false and Start throwing (for example a missing file or working
            // directory) are reported the same way.
            if (!p.Start()) return new ProcResult { Started = false, Completed = false, ExitCode = -1 };
        }
        catch
        {
            return new ProcResult { Started = false, Completed = false, ExitCode = -1 };
        }

        // Handlers are attached before BeginOutputReadLine, which is what starts the events. A
        // null Data marks the end of a stream and is skipped.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        try
        {
            // Polling instead of awaiting exit lets the loop notice cancellation itself and kill
            // the tree before leaving.
            while (!p.HasExited)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // KILL IT NOW
                    try { p.Kill(entireProcessTree: true); } catch { }
                    break; // bail and return what we have
                }
                // With a cancelled token the delay throws OperationCanceledException, and the
                // catch below performs the same tree kill.
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // KILL IT NOW
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
            // don’t rethrow; return what we have
        }
        catch { /* ignore polling errors */ }

        // Bounded to 2000 ms so a process that survives the kill cannot hang the caller; once it
        // has exited, the untimed wait lets the last output lines reach the buffers.
        try { if (p.WaitForExit(2000)) p.WaitForExit(); } catch { }

        // ExitCode is -1 when the process is still alive after the bounded wait; otherwise it is
        // whatever code the process ended with, including after a kill.
        return new ProcResult
        {
            Started = true,
            Completed = true,
            ExitCode = p.HasExited ? p.ExitCode : -1,
            Stdout = stdout.ToString(),
            Stderr = stderr.ToString()
        };
    }

    /// <summary>
    /// Result shape for RunProcessAndCaptureAsync. Both output strings default to empty, so the
    /// early failure results do not need to set them.
    /// </summary>
    private sealed class ProcResult
    {
        public bool Started { get; init; }
        public bool Completed { get; init; }
        public int ExitCode { get; init; }
        public string Stdout { get; init; } = string.Empty;
        public string Stderr { get; init; } = string.Empty;
    }

    /// <summary>
    /// Removes CSI sequences such as "\x1B[32m" for colour or "\x1B[2K" for erasing a line. Null
    /// and empty input come back unchanged.
    /// </summary>
    private static string StripAnsi(string s) =>
        string.IsNullOrEmpty(s) ? s : AnsiRx.Replace(s, "");

    private static bool TryExtractFrontendUrl(string line, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(line)) return false;

        var cleaned = StripAnsi(line);
        cleaned = cleaned.Trim();
        if (cleaned.Length == 0)
            return false;

        var matches = HttpUrlRx.Matches(cleaned);
        foreach (Match match in matches)
        {
            // Trailing slashes and backslashes are removed before parsing, so both spellings of
            // the same address give one result. The regex already stops at whitespace, quotes and
            // angle brackets.
            var candidate = match.Value.TrimEnd('/', '\\');
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
                IsLikelyDevServerUrl(uri, cleaned))
            {
                url = NormalizeFrontendUrl(uri);
                return true;
            }
        }

        return false;
    }

    private static bool IsLikelyDevServerUrl(Uri uri, string contextLine)
    {
        if (uri.IsLoopback)
            return true;

        if (string.Equals(uri.Host, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            return true;

        var ctx = contextLine ?? string.Empty;
        if (ctx.IndexOf("Local:", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if (ctx.IndexOf("Network:", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if (ctx.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0 &&
            ctx.IndexOf("dev server", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        return false;
    }

    /// <summary>
    /// Recognises one NDJSON record of the form {"type":"vite-error","message":"..."}; the type is
    /// compared without case. Bad JSON, a root that is not an object, a missing field or a
    /// non-string value all fall into the catch or the checks and return false. The message is
    /// trimmed, and a blank one counts as no match.
    /// </summary>
    private static bool TryParseFrontendRunnerViteError(string jsonLine, out string message)
    {
        message = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeEl)) return false;
            var type = typeEl.GetString();
            if (!string.Equals(type, "vite-error", StringComparison.OrdinalIgnoreCase)) return false;

            if (!root.TryGetProperty("message", out var msgEl)) return false;
            if (msgEl.ValueKind != System.Text.Json.JsonValueKind.String) return false;

            message = (msgEl.GetString() ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(message);
        }
        catch
        {
            return false;
        }
    }

    private static string NormalizeFrontendUrl(Uri uri)
    {
        var builder = new UriBuilder(uri);
        if (string.Equals(uri.Host, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            builder.Host = "localhost";

        return builder.Uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Uses the same shape checks as the vite-error parser, for {"type":"started","url":"..."}. The
    /// url is returned trimmed but is neither validated nor normalised, so RunFrontendAsync passes
    /// it on exactly as the runner wrote it.
    /// </summary>
    private static bool TryParseFrontendRunnerStarted(string jsonLine, out string url)
    {
        url = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeEl)) return false;
            var type = typeEl.GetString();
            if (!string.Equals(type, "started", StringComparison.OrdinalIgnoreCase)) return false;

            if (!root.TryGetProperty("url", out var urlEl)) return false;
            if (urlEl.ValueKind != System.Text.Json.JsonValueKind.String) return false;

            url = (urlEl.GetString() ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(url);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parses a {"type":"diagnostics","diagnostics":[...]} record into an event. It returns null
    /// for any other line, for malformed JSON, or when the diagnostics member is not an array.
    /// Every field of an entry is optional, and entries whose message is blank are dropped. An
    /// empty array still produces an event with an empty list, which callers read as a clean build.
    /// </summary>
    private static FrontendTypeScriptDiagnosticsEvent TryParseTsDiagnosticsEvent(string jsonLine)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeEl)) return null;
            var type = typeEl.GetString();
            if (!string.Equals(type, "diagnostics", StringComparison.OrdinalIgnoreCase)) return null;

            if (!root.TryGetProperty("diagnostics", out var diagsEl)) return null;
            if (diagsEl.ValueKind != System.Text.Json.JsonValueKind.Array) return null;

            var list = new System.Collections.Generic.List<TypeScriptDiagnostic>();
            foreach (var el in diagsEl.EnumerateArray())
            {
                var filePath = el.TryGetProperty("filePath", out var fp) && fp.ValueKind == System.Text.Json.JsonValueKind.String
                    ? fp.GetString()
                    : null;

                // Line and column become null unless they are JSON numbers. A number that is not a
                // 32-bit integer, such as 3.5, makes GetInt32 throw, and the catch then discards
                // the whole record.
                var line = el.TryGetProperty("line", out var l) && l.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? l.GetInt32()
                    : (int?)null;

                var col = el.TryGetProperty("column", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? c.GetInt32()
                    : (int?)null;

                var code = el.TryGetProperty("code", out var k) && k.ValueKind == System.Text.Json.JsonValueKind.String
                    ? k.GetString()
                    : null;

                var category = el.TryGetProperty("category", out var cat) && cat.ValueKind == System.Text.Json.JsonValueKind.String
                    ? cat.GetString()
                    : null;

                var message = el.TryGetProperty("message", out var msg) && msg.ValueKind == System.Text.Json.JsonValueKind.String
                    ? msg.GetString() ?? string.Empty
                    : string.Empty;

                if (!string.IsNullOrWhiteSpace(message))
                {
                    list.Add(new TypeScriptDiagnostic
                    {
                        FilePath = filePath,
                        LineNumber = line,
                        ColumnNumber = col,
                        Code = code,
                        Category = category,
                        Message = message.Trim()
                    });
                }
            }

            return new FrontendTypeScriptDiagnosticsEvent(list);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs Scripts/tsc-once-json.cjs from the app folder with the bundled node, inside
    /// reactAppDir, and waits for it to exit. ok is true only when some output line was a
    /// diagnostics record, and the list from the first such record is returned. A missing script or
    /// node file comes back as error text. ToolsNodeRoot still throws when no Tools/node folder
    /// exists, and a cancelled wait throws OperationCanceledException.
    /// </summary>
    private static async Task<(bool ok, IReadOnlyList<TypeScriptDiagnostic>? diagnostics, string stdout, string stderr, string? error)> RunTypeScriptDiagnosticsOnceAsync(
        string reactAppDir,
        CancellationToken cancellationToken,
        ILocalizer? localizer = null)
    {
        localizer = ResolveLocalizer(localizer);

        var scriptPath = Path.Combine(AppContext.BaseDirectory, "Scripts", "tsc-once-json.cjs");
        if (!File.Exists(scriptPath))
            return (false, null, string.Empty, string.Empty, $"TypeScript diagnostics script not found: {scriptPath}");

        var nodeExe = GetToolsNodeExe(localizer);
        if (string.IsNullOrWhiteSpace(nodeExe))
            return (false, null, string.Empty, string.Empty, localizer.T(LocalStringKey.Node_NodeExecutableNotFound));

        if (!File.Exists(nodeExe))
            return (false, null, string.Empty, string.Empty, string.Format(localizer.T(LocalStringKey.Node_NodeExecutableNotFound), nodeExe));

        var psi = new ProcessStartInfo
        {
            FileName = nodeExe,
            Arguments = $"\"{scriptPath}\"",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            WorkingDirectory = reactAppDir,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        // The npm folder is prepended to PATH so that tools the script spawns resolve to the
        // bundled toolchain before any system install. If PATH is empty, that folder becomes the
        // whole PATH.
        var binDir = System.IO.Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;
        var envPath = System.Environment.GetEnvironmentVariable("PATH");
        psi.Environment["PATH"] = string.IsNullOrEmpty(envPath) ? binDir : $"{binDir}{System.IO.Path.PathSeparator}{envPath}";

        var stdoutLines = new System.Collections.Generic.List<string>();
        var stderrLines = new System.Collections.Generic.List<string>();
        // The result is set from the stream callbacks. RunContinuationsAsynchronously keeps an
        // awaiter's continuation off the reading thread, and TrySetResult means only the first
        // diagnostics record counts.
        var diagTcs = new TaskCompletionSource<IReadOnlyList<TypeScriptDiagnostic>>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Runs for both streams, so a diagnostics record written to stderr is honoured as well.
        // Lines are stripped of ANSI codes and trimmed before they are stored and parsed, and
        // blank lines are dropped.
        void Handle(string? line, bool isError)
        {
            if (line == null) return;
            var clean = StripAnsi(line).Trim();
            if (clean.Length == 0) return;

            if (isError)
                stderrLines.Add(clean);
            else
                stdoutLines.Add(clean);

            var evt = TryParseTsDiagnosticsEvent(clean);
            if (evt != null)
                diagTcs.TrySetResult(evt.Diagnostics);
        }

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        IDisposable? job = null;
        try
        {
            if (!proc.Start())
                return (false, null, string.Empty, string.Empty, "Failed to start TypeScript diagnostics process.");

            // Ensure the full process tree is killed if the caller cancels.
            job = ProcessUtilities.AttachJobIfSupported(proc);

            proc.OutputDataReceived += (_, e) => Handle(e.Data, isError: false);
            proc.ErrorDataReceived += (_, e) => Handle(e.Data, isError: true);

            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // If the token fires, this throws. The finally block below still stops both reads and
            // disposes the job.
            await proc.WaitForExitAsync(cancellationToken);

            // Prefer the JSON event; if missing, return stderr/stdout for debugging.
            if (diagTcs.Task.IsCompleted)
            {
                // The task is already complete at this point, so this await returns at once.
                var diags = await diagTcs.Task;
                return (true, diags, string.Join("\n", stdoutLines), string.Join("\n", stderrLines), null);
            }

            var stdout = string.Join("\n", stdoutLines);
            var stderr = string.Join("\n", stderrLines);
            // Both captured streams are returned so that EnsureDependenciesAndTypecheckAsync can
            // expose them as Stdout and Stderr next to the error text.
            return (false, null, stdout, stderr, "TypeScript diagnostics process exited without producing diagnostics.");
        }
        finally
        {
            try { proc.CancelOutputRead(); } catch { }
            try { proc.CancelErrorRead(); } catch { }
            try { job?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Async stream for one dev-server session. It throws on a blank backendBaseUrl. A tools or
    /// install failure yields one event and ends the stream. Otherwise it starts
    /// frontend-runner.cjs and yields FrontendProcessStartedEvent, then events parsed from each
    /// output line until the process exits or the token is cancelled. When the process ends by
    /// itself, leftover events and a FrontendTerminatedEvent follow. A cancellation that hits the
    /// 40 ms delay raises OperationCanceledException after cleanup instead.
    /// [EnumeratorCancellation] also routes a WithCancellation token into this parameter.
    /// </summary>
    public static async IAsyncEnumerable<RunFrontendOutputEvent> RunFrontendAsync(
        string projectRootPath,
        string backendBaseUrl,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        ILocalizer? localizer = null,
        IDictionary<string, string>? extraViteEnv = null)
    {
        localizer = ResolveLocalizer(localizer);

        if (string.IsNullOrWhiteSpace(backendBaseUrl))
        {
            throw new ArgumentException(localizer.T(LocalStringKey.Node_BackendBaseUrlRequired), nameof(backendBaseUrl));
        }

        // Tools are checked before anything touches the project folder. A missing node or npm
        // gives a single FrontendToolsNotInstalledEvent.
        var toolsReady = EnsureNodeToolsInstalled(localizer);
        if (toolsReady != null)
        {
            yield return toolsReady;
            yield break;
        }

        // The folder's existence is not checked here. NeedsInstall reports a missing folder, and
        // the npm install that follows then fails to start there, which surfaces as an
        // install-failed event.
        var reactAppDir = Path.Combine(projectRootPath, "react-app");

        var backendBaseUrlNormalized = backendBaseUrl.TrimEnd('/');

        // Later writes win. The backend URL is set first, then every VITE_-prefixed variable of
        // this process overwrites it, including VITE_API_URL, and extraViteEnv overwrites both.
        // The prefix test ignores case, so vite_x is passed on as well.
        var childEnv = new Dictionary<string, string>
        {
            ["VITE_API_URL"] = backendBaseUrlNormalized
        };

        foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
        {
            if (kv.Key is string k && k.StartsWith("VITE_", StringComparison.OrdinalIgnoreCase))
            {
                if (kv.Value is string v)
                    childEnv[k] = v;
            }
        }
        // finally merge extra env from the frontView
        if (extraViteEnv != null)
        {
            foreach (var kv in extraViteEnv)
            {
                childEnv[kv.Key] = kv.Value;
            }
        }

        // Install deps if missing or out-of-date.
        if (NodeProcessAccessor.NeedsInstall(reactAppDir, out var installReason, localizer))
        {
            // A failed install yields one event whose text joins the NeedsInstall reason with
            // npm's output, and the runner is never started. RunNpmInstallAsync rethrows
            // cancellation, so a cancel here ends the enumeration with OperationCanceledException.
            var (ok, stdout, stderr) = await NodeProcessAccessor.RunNpmInstallAsync(reactAppDir, cancellationToken);
            if (!ok)
            {
                var details = string.Format(localizer.T(LocalStringKey.Node_NpmInstallFailedDetailed), installReason, stdout, stderr);
                yield return new FrontendDependenciesInstallFailedEvent(details.Trim());
                yield break;
            }
        }

        // The runner script ships beside the app binaries. Unlike tool and install problems, its
        // absence throws instead of yielding an event.
        var runnerPath = Path.Combine(AppContext.BaseDirectory, "Scripts", "frontend-runner.cjs");
        if (!File.Exists(runnerPath))
            throw new FileNotFoundException($"frontend-runner script not found at {runnerPath}");

        // Builds a cmd.exe launch on Windows and a direct node launch elsewhere, with childEnv
        // applied after PATH.
        var psi = PrepareNodeScriptPsi(runnerPath, reactAppDir, childEnv, localizer);

        using var proc = new Process
        {
            StartInfo = psi,
            EnableRaisingEvents = true
        };

        // Manage the process tree/job ourselves to ensure cancellation always kills children.
        IDisposable? job = null;

        // Both stream handlers add to this list on pool threads while the loop below drains it, so
        // every access goes through lock(outputLines).
        var outputLines = new System.Collections.Generic.List<string>();
        // Set by the first started record. From then on the startup-failure checks are skipped and
        // hot-reload lines are reported.
        bool frontendRunningSeen = false;
        string? frontendUrl = null;
        // errorsActive means errors were reported since the last success. recompiling is set by a
        // success and keeps later success markers silent until a RecompileStartRx line clears it.
        // Example: after "Found 0 errors" clears a build, a new ESLint row followed by "ready in"
        // is not announced as fixed unless a "compiling" line arrives between them.
        bool errorsActive = false;
        bool recompiling = false;
        // Collects errors from Vite-checker and ESLint matches for the current compile cycle. It
        // is cleared at each recompile start and each success, and whatever remains when the loop
        // ends is flushed as one batch.
        var cycleErrors = new System.Collections.Generic.List<FrontendBuildErrorEvent>();
        // C# does not allow yield inside finally, so events made there are kept here and yielded
        // after it.
        var outputBuffer = new System.Collections.Generic.List<RunFrontendOutputEvent>();
        int exitCode = -1;
        string? outcome = null;

        void AddError(string message, string? file = null, int? line = null, int? column = null, string? code = null)
            => cycleErrors.Add(new FrontendBuildErrorEvent(message, file, line, column, code));

        // Copies and empties cycleErrors, so the batch keeps its own array even after later
        // clears.
        FrontendBuildErrorBatchEvent FlushBatch()
        {
            var batch = cycleErrors.ToArray();
            cycleErrors.Clear();
            return new FrontendBuildErrorBatchEvent(batch);
        }

        // The handlers only queue raw lines, because an iterator cannot yield from an event
        // callback. All parsing and yielding happen in the loop.
        proc.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (outputLines) outputLines.Add(e.Data); } };
        proc.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (outputLines) outputLines.Add(e.Data); } };

        // There is no try around Start, so a launch failure throws before any event is yielded.
        proc.Start();
        job = ProcessUtilities.AttachJobIfSupported(proc);
        try
        {
            // On Windows this is the id of cmd.exe, and node runs as its child. The job and the
            // tree kill are what reach the dev server itself.
            yield return new FrontendProcessStartedEvent(proc.Id);
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Poll output every 40 ms until the process ends or ct is cancelled.
            while (!proc.HasExited && !cancellationToken.IsCancellationRequested)
            {
                string[] linesToProcess;
                // The shared list is swapped out under the lock. Parsing and yielding, which can
                // pause while the consumer works, then run without holding it.
                lock (outputLines)
                {
                    linesToProcess = outputLines.ToArray();
                    outputLines.Clear();
                }

                foreach (var raw in linesToProcess)
                {
                    // ANSI codes are removed first so the JSON and regex tests see plain text.
                    // Lines that are only whitespace are skipped entirely.
                    var line = StripAnsi(raw);
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Prefer structured events from frontend-runner.cjs (NDJSON).
                    if (line.StartsWith("{", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each '{' line is tried against the three runner record types in turn,
                        // and a match skips all text heuristics below. A '{' line that matches
                        // none falls through and is treated as plain text.
                        if (TryParseFrontendRunnerStarted(line, out var startedUrl))
                        {
                            frontendUrl = startedUrl;
                            yield return new FrontendStartedEvent(frontendUrl);
                            // Marked after the yield, so the consumer receives the URL before the
                            // startup checks are switched off.
                            frontendRunningSeen = true;
                            continue;
                        }

                        if (TryParseFrontendRunnerViteError(line, out var viteError) && !string.IsNullOrWhiteSpace(viteError))
                        {
                            // Yielded directly and not added to cycleErrors, so it never appears
                            // in the batch flushed at termination.
                            yield return new FrontendBuildErrorEvent(viteError);
                            errorsActive = true;
                            continue;
                        }

                        var tsEvt = TryParseTsDiagnosticsEvent(line);
                        if (tsEvt != null)
                        {
                            yield return tsEvt;
                            // A diagnostics record replaces the error state outright: an empty
                            // list clears errorsActive and a non-empty one sets it.
                            errorsActive = tsEvt.Diagnostics.Count != 0;
                            continue;
                        }
                    }

                    // ---- detect start of a NEW compile cycle (reset accumulator) ----
                    if (RecompileStartRx.IsMatch(line))
                    {
                        // Discards the previous cycle's errors and re-enables success detection.
                        // There is no continue here, so the same line still reaches the later
                        // steps. A line starting with "hmr update" resets the cycle, becomes a
                        // hot-reload event and, with errors active, also matches the success
                        // marker below.
                        cycleErrors.Clear();
                        recompiling = false;
                    }

                    // Hot-reload events are added on top of the log event; the line is still
                    // logged below.
                    if (frontendRunningSeen && HotReloadLineRx.IsMatch(line))
                    {
                        yield return new FrontendHotReloadingEvent(line.Trim());
                    }

                    // Detect startup/compile failures early so UI can react instead of hanging.
                    if (!frontendRunningSeen)
                    {
                        // Only checked before the runner reports a start, so the same text seen
                        // later is logged as plain output.
                        if (line.IndexOf("Missing script: dev", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("ERR! Missing script: \"dev\"", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            yield return new FrontendBuildErrorEvent("package.json is missing a \"dev\" script.");
                            errorsActive = true;
                            continue;
                        }

                        if (line.IndexOf("command not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("is not recognized as an internal or external command", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("Cannot find module", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            yield return new FrontendBuildErrorEvent($"Startup command failed: {line}");
                            errorsActive = true;
                            continue;
                        }

                        // Every "npm ERR!" line becomes its own error event.
                        if (line.StartsWith("npm ERR!", StringComparison.OrdinalIgnoreCase))
                        {
                            yield return new FrontendBuildErrorEvent(line);
                            errorsActive = true;
                            continue;
                        }
                    }

                    // ---- Vite checker block (may precede ESLint) ----
                    if (ViteCheckerRx.IsMatch(line))
                    {
                        // Reported now and also kept in cycleErrors. If the run ends before the
                        // cycle is reset, the message appears again inside the final batch.
                        errorsActive = true;
                        AddError(line.Trim());
                        yield return new FrontendBuildErrorEvent(line.Trim());
                        continue;
                    }

                    // ---- ESLint rows ----
                    if (EslintRowRx.IsMatch(line))
                    {
                        // Tested after the Vite-checker pattern, so a line matching both is
                        // reported once.
                        errorsActive = true;
                        AddError(line.Trim());
                        yield return new FrontendBuildErrorEvent(line.Trim());
                        continue;
                    }

                    // ---- Success signal => cycle complete No lint/type errors ----
                    if (errorsActive && !recompiling &&
                        SuccessMarkers.Any(m => line.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        cycleErrors.Clear();                            // success -> drop accumulated errors

                        // An empty batch followed by a cleared event tells the consumer to drop
                        // the errors it shows. The marker line itself is still logged below.
                        yield return new FrontendBuildErrorBatchEvent(Array.Empty<FrontendBuildErrorEvent>());
                        yield return new FrontendBuildClearedEvent("Build fixed");

                        errorsActive = false;
                        // Keeps further success markers silent until RecompileStartRx reopens the
                        // cycle.
                        recompiling = true;
                    }

                    // Every line that reaches this point is logged, including success markers and
                    // recompile lines. Lines consumed above by a runner record or an error check
                    // are not.
                    yield return new FrontendRunningLogEvent(line);
                }

                // With a cancelled token this throws, which skips the loop condition and goes
                // straight to the finally block.
                await Task.Delay(40, cancellationToken);
            }
        }
        finally
        {
            // After cancellation the process gets 500 ms to exit by itself before the pipes are
            // closed and the tree is killed. The delay takes no token because the caller's token
            // is already cancelled.
            if (proc.HasExited == false && cancellationToken.IsCancellationRequested)
            {
                try { await System.Threading.Tasks.Task.Delay(500); } catch { }
            }

            // Always attempt to stop output pumps and kill the process tree on exit.
            try { proc.CancelOutputRead(); } catch { }
            try { proc.CancelErrorRead(); } catch { }
            // The job is disposed before the explicit kill. KillProcessTree then covers a process
            // that is still alive, whether or not a job was attached.
            try { job?.Dispose(); } catch { }

            if (!proc.HasExited)
            {
                ProcessUtilities.KillProcessTree(proc);
                // Best-effort wait to reap quickly (not required).
                try { proc.WaitForExit(1500); } catch { }
            }

            // Final drain in case buffer had leftovers
            string[] remainingLines;
            // Lines captured after the last poll become plain log events only. The JSON and error
            // checks of the loop are not applied to them.
            lock (outputLines)
            {
                remainingLines = outputLines.ToArray();
                outputLines.Clear();
            }

            // Cycle interrupted by termination: flush accumulated build errors
            // as a batch event so the UI can treat all begin/success markers consistently.
            if (cycleErrors.Count > 0)
                outputBuffer.Add(FlushBatch());

            foreach (var l in remainingLines)
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                outputBuffer.Add(new FrontendRunningLogEvent(StripAnsi(l)));
            }

            // HasExited is read again after the kill and wait. A process that resisted them
            // reports -1 with an outcome text; one that exited reports its own code and a null
            // outcome.
            exitCode = proc.HasExited ? proc.ExitCode : -1;
            outcome = proc.HasExited
            ? null
            : (cancellationToken.IsCancellationRequested ? "Terminated by cancellation (resisted kill)" : "Process still running");
        }

        // Reached only when the loop ended normally, not after an exception or an early dispose of
        // the enumerator.
        foreach (var ev in outputBuffer) yield return ev;

        yield return new FrontendTerminatedEvent(exitCode, outcome);
    }

    /// <summary>
    /// Makes a diagnostic path relative to baseDirectory: "C:\p\react-app\src\App.tsx" against
    /// "C:\p\react-app" gives "src\App.tsx". Blank paths, and paths GetRelativePath rejects, come
    /// back unchanged.
    /// </summary>
    private static string ToRelativePath(string filePath, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return filePath;

        try
        {
            return Path.GetRelativePath(baseDirectory, filePath);
        }
        catch
        {
            return filePath;
        }
    }

    /// <summary>
    /// One-shot typecheck of the react-app folder. Tools, folder, install and script failures each
    /// give Success = false with a single Error-category diagnostic whose message names the
    /// problem. Success = true comes only from a diagnostics record with no entries. ToolsNodeRoot
    /// errors and cancellation during install or the check propagate as exceptions.
    /// </summary>
    public static async Task<FrontendTypecheckResult> EnsureDependenciesAndTypecheckAsync(
        string projectRootPath,
        CancellationToken cancellationToken = default,
        ILocalizer? localizer = null)
    {
        localizer = ResolveLocalizer(localizer);

        var toolsReady = EnsureNodeToolsInstalled(localizer);
        if (toolsReady != null)
        {
            return new FrontendTypecheckResult
            {
                Success = false,
                Diagnostics = new List<TypeScriptDiagnostic>
                {
                    new() { Category = ErrorSeverity.Error.ToString(), Message = toolsReady.Details }
                }
            };
        }

        var reactAppDir = Path.Combine(projectRootPath, "react-app");
        if (string.IsNullOrWhiteSpace(reactAppDir) || !Directory.Exists(reactAppDir))
        {
            return new FrontendTypecheckResult
            {
                Success = false,
                Diagnostics = new List<TypeScriptDiagnostic>
                {
                    new() { Category = ErrorSeverity.Error.ToString(), Message = string.Format(localizer.T(LocalStringKey.Node_FrontendDirectoryNotFound), reactAppDir) }
                }
            };
        }

        // Install deps if missing/out-of-date
        if (NodeProcessAccessor.NeedsInstall(reactAppDir, out var installReason, localizer))
        {
            // Unlike RunFrontendAsync, npm's output is returned in Stdout and Stderr rather than
            // folded into the message.
            var (ok, stdout, stderr) = await NodeProcessAccessor.RunNpmInstallAsync(reactAppDir, cancellationToken);
            if (!ok)
            {
                return new FrontendTypecheckResult
                {
                    Success = false,
                    Diagnostics = new List<TypeScriptDiagnostic>
                    {
                        new()
                        {
                            Category = ErrorSeverity.Error.ToString(),
                            Message = string.Format(localizer.T(LocalStringKey.Node_NpmInstallFailedReason), installReason)
                        }
                    },
                    Stdout = stdout,
                    Stderr = stderr
                };
            }
        }

        var result = await RunTypeScriptDiagnosticsOnceAsync(reactAppDir, cancellationToken, localizer);
        if (!result.ok || result.diagnostics == null)
        {
            // fall back: return raw output so you can debug if the script failed
            return new FrontendTypecheckResult
            {
                Success = false,
                Diagnostics = new List<TypeScriptDiagnostic>
                {
                    new()
                    {
                        Category = ErrorSeverity.Error.ToString(),
                        Message = string.IsNullOrWhiteSpace(result.error)
                            ? localizer.T(LocalStringKey.Node_TypecheckFailedSeeOutput)
                            : result.error
                    }
                },
                Stdout = StripAnsi(result.stdout),
                Stderr = StripAnsi(result.stderr)
            };
        }

        // An empty list means the script ran and found nothing. Its output is still returned, with
        // ANSI codes removed.
        if (result.diagnostics.Count == 0)
        {
            return new FrontendTypecheckResult
            {
                Success = true,
                Stdout = StripAnsi(result.stdout),
                Stderr = StripAnsi(result.stderr)
            };
        }

        // Paths become relative to react-app. Success stays false whenever any diagnostic remains,
        // whatever its category, so warnings alone also fail the check.
        var diags = result.diagnostics
            .Where(d => !string.IsNullOrWhiteSpace(d.Message))
            .Select(d => new TypeScriptDiagnostic
            {
                FilePath = ToRelativePath(d.FilePath, reactAppDir),
                LineNumber = d.LineNumber,
                ColumnNumber = d.ColumnNumber,
                Code = d.Code,
                Category = d.Category,
                Message = d.Message.Trim()
            })
            .ToList();

        return new FrontendTypecheckResult
        {
            Success = false,
            Diagnostics = diags,
            Stdout = StripAnsi(result.stdout),
            Stderr = StripAnsi(result.stderr)
        };
    }

    /// <summary>
    /// Launches the project's local Electron from node_modules/.bin with "." as the app directory,
    /// and passes electronStartUrl in ELECTRON_START_URL. The returned Process is not disposed
    /// here, so the caller owns it along with the job. Cancelling the token kills the tree and
    /// disposes the job.
    /// </summary>
    public static (Process process, IDisposable? job) StartElectron(string reactAppDir, string electronStartUrl, ILocalizer localizer, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(reactAppDir))
            throw new ArgumentException("reactAppDir is required", nameof(reactAppDir));
        if (string.IsNullOrWhiteSpace(electronStartUrl))
            throw new ArgumentException("electronStartUrl is required", nameof(electronStartUrl));

        var binDir = System.IO.Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;
        var electronCmd = System.IO.Path.Combine(
            reactAppDir,
            "node_modules",
            ".bin",
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "electron.cmd" : "electron");

        // Checked up front so a missing install gives a message naming the expected path instead
        // of a start failure.
        if (!System.IO.File.Exists(electronCmd))
            throw new System.IO.FileNotFoundException(
                $"Electron executable not found at {electronCmd}. Run npm install in react-app.");

        ProcessStartInfo psi;
        // The .bin shim is a .cmd file on Windows and is run through cmd.exe. The doubled outer
        // quotes survive /s, so a path with spaces stays quoted.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/d /s /c \"\"{electronCmd}\" .\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = reactAppDir,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }
        else
        {
            psi = new ProcessStartInfo
            {
                FileName = electronCmd,
                Arguments = ".",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                WorkingDirectory = reactAppDir,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }

        var envPath = System.Environment.GetEnvironmentVariable("PATH");
        psi.Environment["PATH"] = string.IsNullOrEmpty(envPath) ? binDir : $"{binDir}{System.IO.Path.PathSeparator}{envPath}";
        psi.Environment["ELECTRON_START_URL"] = electronStartUrl;
        // FORCE_COLOR keeps node-based tools emitting colour codes even on redirected output,
        // which is why readers in this class run StripAnsi.
        psi.Environment["FORCE_COLOR"] = "1";

        var process = new Process
        {
            StartInfo = psi,
            EnableRaisingEvents = true
        };

        process.Start();
        var job = ProcessUtilities.AttachJobIfSupported(process);

        // Registered after Start. If the token is already cancelled, the callback runs immediately
        // on this thread and kills the process just launched.
        cancellationToken.Register(() =>
        {
            try { ProcessUtilities.KillProcessTree(process); } catch { }
            try { job?.Dispose(); } catch { }
        });

        // Ensure the process output pipes are being drained even if the caller
        // doesn't read stdout/stderr. Without this, some frameworks (like Electron)
        // can stall when their redirected output buffers fill, leaving the UI stuck
        // at “Starting Electron…”. The expanded UI reads output after startup, but
        // tray-mode and auto-start callers do not.
        try { process.BeginOutputReadLine(); } catch { }
        try { process.BeginErrorReadLine(); } catch { }

        return (process, job);
    }

    /// <summary>
    /// Returns null when both the node and npm files exist; otherwise it returns an event naming
    /// the first missing file. When the Tools/node folder or every node-v* subfolder is missing,
    /// ToolsNodeRoot throws instead, so callers see an exception rather than an event.
    /// </summary>
    internal static FrontendToolsNotInstalledEvent? EnsureNodeToolsInstalled(ILocalizer? localizer = null)
    {
        var localized = ResolveLocalizer(localizer);

        var nodeExe = GetToolsNodeExe(localizer);
        if (!File.Exists(nodeExe))
        {
            var details = string.Format(localized.T(LocalStringKey.Node_NodeExecutableNotFound), nodeExe);
            return new FrontendToolsNotInstalledEvent(details);
        }

        var npmCmd = GetToolsNpmCmd(localizer);
        if (!File.Exists(npmCmd))
        {
            var details = string.Format(localized.T(LocalStringKey.Node_NpmExecutableNotFound), npmCmd);
            return new FrontendToolsNotInstalledEvent(details);
        }

        return null;
    }

    // Let callers (React/Electron runners) run npm install when package-lock.json is newer.
    protected static (bool ok, string stdout, string stderr) RunNpmInstall(string reactAppDirectory)
    {
        // Synchronous. stderr is read on a task while stdout is read here, because reading both
        // redirected streams one after the other can deadlock once the unread pipe fills.
        var psi = PrepareNpmPsi("install", reactAppDirectory);
        using var proc = new Process
        {
            StartInfo = psi
        };
        proc.Start();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        string stdout = proc.StandardOutput.ReadToEnd();
        string stderr = stderrTask.GetAwaiter().GetResult();
        proc.WaitForExit();
        // Exit code 0 is the only success; stderr content does not count against it.
        return (proc.ExitCode == 0, stdout, stderr);
    }

    // Async variant with cancellation/timeouts for bounded installs.
    internal static async Task<(bool ok, string stdout, string stderr)> RunNpmInstallAsync(
        string reactAppDirectory,
        CancellationToken cancellationToken)
    {
        var psi = PrepareNpmPsi("install", reactAppDirectory);
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        var stdOut = new StringBuilder();
        var stdErr = new StringBuilder();
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) stdOut.AppendLine(e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stdErr.AppendLine(e.Data); };

        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            // A start failure, such as a missing npm or working directory, comes back as ok =
            // false with the exception text as stderr instead of throwing.
            return (false, string.Empty, ex.Message);
        }

        // Ensure process tree is considered; when cancellation occurs, we will kill explicitly.
        using var job = ProcessUtilities.AttachJobIfSupported(proc);
        {
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Wait for exit with cancellation.
            try
            {
                // Cancellation is the only exception path here. The tree is killed and the
                // exception is rethrown, so callers get OperationCanceledException rather than a
                // failed tuple.
                await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kill the tree fast; do not wait indefinitely.
                try
                {
                    if (!proc.HasExited)
                    {
                        // The close request is tried first, and the tree kill is attempted in any
                        // case right after it.
                        try { proc.CloseMainWindow(); } catch { }
                        try { ProcessUtilities.KillProcessTree(proc); }
                        catch { }
                    }
                }
                catch { }

                throw;
            }

            // Only the exit code decides ok. Warnings npm writes to stderr do not affect it.
            return (proc.ExitCode == 0, stdOut.ToString(), stdErr.ToString());
        }
    }

    /// <summary>
    /// Runs npm with arbitrary arguments in workingDirectory. Tool and folder problems return ok =
    /// false with the message in stderr. Unlike RunNpmInstallAsync, cancellation does not throw:
    /// RunProcessAndCaptureAsync kills the tree and returns what it captured, and ok follows the
    /// exit code.
    /// </summary>
    internal static async Task<(bool ok, string stdout, string stderr)> RunNpmCommandAsync(
        string workingDirectory,
        string arguments,
        CancellationToken cancellationToken,
        IDictionary<string, string>? extraEnv = null,
        ILocalizer? localizer = null)
    {
        var localized = ResolveLocalizer(localizer);

        var toolsReady = EnsureNodeToolsInstalled(localizer);
        if (toolsReady != null)
            return (false, string.Empty, toolsReady.Details);

        if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
            return (false, string.Empty, string.Format(localized.T(LocalStringKey.Node_FrontendDirectoryNotFound), workingDirectory));

        var psi = PrepareNpmPsi(arguments, workingDirectory, extraEnv);

        // Use the hardened wrapper so cancellation kills orphaned children.
        var res = await RunProcessAndCaptureAsync(psi, cancellationToken);
        return (res.ExitCode == 0, res.Stdout, res.Stderr);
    }

    /// <summary>
    /// Same checks and capture as RunNpmCommandAsync, except that npx is launched from the folder
    /// that holds npm.
    /// </summary>
    public async Task<(bool ok, string stdout, string stderr)> RunNpxCommandAsync(
        string workingDirectory,
        string arguments,
        CancellationToken cancellationToken,
        IDictionary<string, string>? extraEnv = null,
        ILocalizer? localizer = null)
    {
        var localized = ResolveLocalizer(localizer);

        var toolsReady = EnsureNodeToolsInstalled(localizer);
        if (toolsReady != null)
            return (false, string.Empty, toolsReady.Details);

        if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
            return (false, string.Empty, string.Format(localized.T(LocalStringKey.Node_FrontendDirectoryNotFound), workingDirectory));

        var psi = PrepareNpxPsi(arguments, workingDirectory, extraEnv);

        // Use the hardened wrapper so cancellation kills orphaned children.
        var res = await RunProcessAndCaptureAsync(psi, cancellationToken);
        return (res.ExitCode == 0, res.Stdout, res.Stderr);
    }
    // public method that wraps the protected static method
    public (bool ok, string stdout, string stderr) InstallDependencies(string reactAppDirectory)
    {
        // call the protected static method internally
        return NodeProcessAccessor.RunNpmInstall(reactAppDirectory);
    }

    // ---------- Tools/Node shim helpers (bootstrapper-managed) ----------
    protected static string ToolsNodeRoot(ILocalizer? localizer = null)
    {
        var localized = ResolveLocalizer(localizer);

        // The root is always <user profile>/Tools/node, on every platform. A missing folder throws
        // DirectoryNotFoundException with a localised message.
        var userRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var nodeParent = Path.Combine(userRoot, "Tools", "node");
        if (!Directory.Exists(nodeParent))
            throw new DirectoryNotFoundException(string.Format(localized.T(LocalStringKey.Node_NodeParentDirectoryNotFound), nodeParent));

        // Find versioned dirs like node-v20.16.0-win64, node-v23.11.0-win64, etc.
        var dirs = Directory.GetDirectories(nodeParent, "node-v*", SearchOption.TopDirectoryOnly);
        // Only direct subfolders whose names start with "node-v" are candidates; finding none
        // throws.
        if (dirs.Length == 0)
            throw new DirectoryNotFoundException(string.Format(localized.T(LocalStringKey.Node_NoVersionedNodeDirectoryFound), nodeParent));

        // pick the highest parsed version (e.g., 23.11.0) but keep it simple if parse fails
        var sorted = dirs
            .Select(p => new { Path = p, Version = TryParseNodeDirVersion(p) })
            .OrderByDescending(x => x.Version)
            .ThenByDescending(x => x.Path)
            .ToList();

        // Ordered by parsed version, then by path descending, so "node-v23.11.0-win64" beats
        // "node-v20.16.0-win64". Names that do not parse get version 0.0, sort below any parsed
        // one, and are ordered among themselves by path.
        return sorted.First().Path;
    }

    protected static string GetToolsNodeExe(ILocalizer? localizer = null)
    {
        var dir = ToolsNodeRoot(localizer);

        // On Windows node.exe sits in the version folder itself.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(dir, "node.exe");

        // POSIX layouts
        var direct = Path.Combine(dir, "node");
        var bin = Path.Combine(dir, "bin", "node");
        // Elsewhere the folder's own node is preferred and bin/node is returned otherwise, even if
        // that file is missing too; checking existence is left to callers.
        return File.Exists(direct) ? direct : bin;
    }

    protected static string GetToolsNpmCmd(ILocalizer? localizer = null)
    {
        var dir = ToolsNodeRoot(localizer);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(dir, "npm.cmd");

        var direct = Path.Combine(dir, "npm");
        var bin = Path.Combine(dir, "bin", "npm");
        return File.Exists(direct) ? direct : bin;
    }

    protected static string GetToolsNpxCmd(ILocalizer? localizer = null)
    {
        var dir = ToolsNodeRoot(localizer);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(dir, "npx.cmd");

        var direct = Path.Combine(dir, "npx");
        var bin = Path.Combine(dir, "bin", "npx");
        return File.Exists(direct) ? direct : bin;
    }

    private static Version TryParseNodeDirVersion(string dirPath)
    {
        // node-v23.11.0-win64 → 23.11.0
        var name = Path.GetFileName(dirPath) ?? string.Empty;
        // Finds the first "node-v" anywhere in the folder name. A name without it gets version
        // 0.0.
        var idx = name.IndexOf("node-v", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return new Version(0, 0);

        var after = name.Substring(idx + 6); // after "node-v"
        // up to next '-'
        var dash = after.IndexOf('-');
        // "node-v23.11.0-win64" gives "23.11.0" and Version 23.11.0. "node-v23" gives "23", which
        // Version.TryParse rejects because it needs at least major and minor, so the result is
        // 0.0. dash > 0 means a dash right after "node-v" is kept, and that text fails to parse.
        var ver = dash > 0 ? after[..dash] : after;

        return Version.TryParse(ver, out var v) ? v : new Version(0, 0);
    }
    // ---------- Tools/Node shim helpers to wrap all npm/node calls with our own node_path ----------

    /// <summary>
    /// Prepares a ProcessStartInfo that runs the npm of the newest node-v* directory under the user profile's Tools/node folder.
    /// </summary>
    protected static ProcessStartInfo PrepareNpmPsi(
    string arguments,
    string workingDirectory,
    IDictionary<string, string>? extraEnv = null)
    {
        // e.g. <userroot>\Tools\node\node-v23.11.0-win64\npm.cmd
        string npmPath = GetToolsNpmCmd();
        // Resolved with the default English localizer because this helper takes none, so lookup
        // errors thrown from here are in English.
        string binFolderPath = System.IO.Path.GetDirectoryName(npmPath) ?? "";

        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // With /s, cmd removes only the outermost quote pair, so /c ""C:\n\npm.cmd" install"
            // runs "C:\n\npm.cmd" install with the path still quoted.
            psi.FileName = "cmd.exe";
            // /d disable AutoRun; /s strip outer quotes; preserves argument parsing
            psi.Arguments = $"/d /s /c \"\"{npmPath}\" {arguments}\"";
        }
        else
        {
            psi.FileName = npmPath;
            // On POSIX npm is started directly. The PATH set below puts the bundled folder first
            // for any node lookup it makes.
            psi.Arguments = arguments;
        }

        var envPath = System.Environment.GetEnvironmentVariable("PATH");
        psi.Environment["PATH"] = string.IsNullOrEmpty(envPath)
            ? binFolderPath
            : $"{binFolderPath}{System.IO.Path.PathSeparator}{envPath}";

        // extraEnv is applied after PATH, so a caller can even replace PATH. FORCE_COLOR is set
        // last and always wins.
        if (extraEnv is not null)
        {
            foreach (var (k, v) in extraEnv)
                psi.Environment[k] = v;
        }

        psi.Environment["FORCE_COLOR"] = "1";
        return psi;
    }

    protected static ProcessStartInfo PrepareNodeScriptPsi(
        string scriptPath,
        string workingDirectory,
        IDictionary<string, string>? extraEnv = null,
        ILocalizer? localizer = null)
    {
        // Unlike the npm and npx helpers, this one passes the caller's localizer through to the
        // lookups.
        var nodeExe = GetToolsNodeExe(localizer);
        var binFolderPath = System.IO.Path.GetDirectoryName(GetToolsNpmCmd(localizer)) ?? string.Empty;

        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            psi.FileName = "cmd.exe";
            // The script path is quoted as well, so both paths survive spaces: /c ""C:\t\node.exe"
            // "C:\app\Scripts\x.cjs"" runs node with that script.
            psi.Arguments = $"/d /s /c \"\"{nodeExe}\" \"{scriptPath}\"\"";
        }
        else
        {
            psi.FileName = nodeExe;
            psi.Arguments = $"\"{scriptPath}\"";
        }

        var envPath = System.Environment.GetEnvironmentVariable("PATH");
        psi.Environment["PATH"] = string.IsNullOrEmpty(envPath)
            ? binFolderPath
            : $"{binFolderPath}{System.IO.Path.PathSeparator}{envPath}";

        if (extraEnv is not null)
        {
            foreach (var (k, v) in extraEnv)
                psi.Environment[k] = v;
        }

        psi.Environment["FORCE_COLOR"] = "1";
        return psi;
    }

    /// <summary>
    /// Prepares a ProcessStartInfo that runs the npx beside the npm of the newest node-v* directory under the user profile's Tools/node folder.
    /// </summary>
    protected static ProcessStartInfo PrepareNpxPsi(
        string arguments,
        string workingDirectory,
        IDictionary<string, string>? extraEnv = null)
    {
        // npx is looked for in the folder that holds npm, so on POSIX it follows whichever layout,
        // root or bin, npm was found in.
        var binFolderPath = System.IO.Path.GetDirectoryName(GetToolsNpmCmd()) ?? "";
        var npxPath = System.IO.Path.Combine(
            binFolderPath,
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "npx.cmd" : "npx"
        );

        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            psi.FileName = "cmd.exe";
            psi.Arguments = $"/d /s /c \"\"{npxPath}\" {arguments}\"";
        }
        else
        {
            psi.FileName = npxPath;
            psi.Arguments = arguments;
        }

        var envPath = System.Environment.GetEnvironmentVariable("PATH");
        psi.Environment["PATH"] = string.IsNullOrEmpty(envPath)
            ? binFolderPath
            : $"{binFolderPath}{System.IO.Path.PathSeparator}{envPath}";

        if (extraEnv is not null)
        {
            foreach (var (k, v) in extraEnv)
                psi.Environment[k] = v;
        }

        psi.Environment["FORCE_COLOR"] = "1";
        return psi;
    }

    /// <summary>
    /// A null localizer becomes a new English Localizer on each call; nothing is cached.
    /// </summary>
    private static ILocalizer ResolveLocalizer(ILocalizer? localizer)
        => localizer ?? new Localizer(LanguagePreference.English);
    /// <summary>
    /// Check whether reactAppDir needs `npm install` (missing/out-of-date node_modules or package.json newer).
    /// </summary>
    public static bool NeedsInstall(string reactAppDir, out string reason, ILocalizer? localizer = null)
    {
        localizer = ResolveLocalizer(localizer);
        reason = string.Empty;

        // A missing folder still returns true, with the reason set, so callers go on to run npm
        // install there.
        if (string.IsNullOrWhiteSpace(reactAppDir) || !Directory.Exists(reactAppDir))
        {
            reason = string.Format(localizer.T(LocalStringKey.Node_FrontendDirectoryNotFound), reactAppDir);
            return true;
        }

        var nodeModules = Path.Combine(reactAppDir, "node_modules");
        var packageJson = Path.Combine(reactAppDir, "package.json");
        var packageLock = Path.Combine(reactAppDir, "package-lock.json");

        // Missing node_modules folder entirely
        if (!Directory.Exists(nodeModules))
        {
            reason = localizer.T(LocalStringKey.Node_NodeModulesMissing);
            return true;
        }

        // Empty node_modules (happens if someone deleted it manually)
        if (!Directory.EnumerateFileSystemEntries(nodeModules).Any())
        {
            reason = localizer.T(LocalStringKey.Node_NodeModulesEmpty);
            return true;
        }

        // If package-lock.json is newer than node_modules time stamp, reinstall
        var nodeModulesTime = TryGetLastWriteUtc(nodeModules, isDirectory: true);

        // Require package-lock.json for bumping to reinstall
        if (File.Exists(packageLock))
        {
            var lockTime = TryGetLastWriteUtc(packageLock, isDirectory: false);
            // Compared against the node_modules folder's own write time, which changes when
            // entries directly inside it are added or removed. Example: a lock written at 10:05
            // against node_modules at 10:00 needs an install. An unreadable timestamp becomes
            // DateTime.MinValue, so an unreadable node_modules makes any readable lock look newer.
            if (lockTime > nodeModulesTime)
            {
                reason = localizer.T(LocalStringKey.Node_PackageLockNewerThanNodeModules);
                return true;
            }
        }
        else
        {
            // Returns true as long as package-lock.json is absent. Once npm install writes it,
            // later checks reach the timestamp tests.
            reason = localizer.T(LocalStringKey.Node_PackageLockNotFound);
            return true;
        }

        // Still require package.json to exist and reinstall when it is newer
        if (File.Exists(packageJson))
        {
            var pkgTime = TryGetLastWriteUtc(packageJson, isDirectory: false);
            // Checked after the lock file, so when both files are newer the reason names the lock
            // file.
            if (pkgTime > nodeModulesTime)
            {
                reason = localizer.T(LocalStringKey.Node_PackageJsonNewerThanNodeModules);
                return true;
            }
        }
        else
        {
            reason = localizer.T(LocalStringKey.Node_PackageJsonNotFound);
            return true;
        }

        // If we reach here, node_modules exists & package.json is not newer → no install needed
        reason = localizer.T(LocalStringKey.Node_DependenciesUpToDate);
        // reason is filled on false too, so callers can show why nothing ran.
        return false;

        // Local helper
        static DateTime TryGetLastWriteUtc(string path, bool isDirectory)
        {
            try
            {
                return isDirectory
                    ? Directory.GetLastWriteTimeUtc(path)
                    : File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Writes mermaidSource to a temp file and renders it to SVG through npx and mermaid-cli. It
    /// reports only ok with a null error, or false with a message. Missing node or npx is reported
    /// with an NPX_NOT_FOUND prefix. The SVG is only checked for existence and is deleted along
    /// with the input in finally, so the call works as a check that the source renders.
    /// </summary>
    public async Task<(bool ok, string? error)> TryRenderMermaidAsync(string mermaidSource, CancellationToken ct = default)
    {
        // Keep this bounded and non-hanging.
        string nodePath;
        try
        {
            // ToolsNodeRoot throws when the Tools/node folder is missing, and that is turned into
            // an NPX_NOT_FOUND result here.
            nodePath = GetToolsNodeExe();
        }
        catch (Exception ex)
        {
            return (false, "NPX_NOT_FOUND: " + ex.Message);
        }

        if (!File.Exists(nodePath))
            return (false, "NPX_NOT_FOUND: Node not found at " + nodePath);

        var npxCmd = GetToolsNpxCmd();
        if (!File.Exists(npxCmd))
            return (false, "NPX_NOT_FOUND: npx not found at " + npxCmd);

        var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ride-mermaid-local");
        System.IO.Directory.CreateDirectory(tempDir);

        // N-format GUIDs give each call its own input and output names in the shared temp folder,
        // so concurrent renders do not collide.
        var inputPath = System.IO.Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".mmd");
        var outputPath = System.IO.Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".svg");

        try
        {
            await System.IO.File.WriteAllTextAsync(inputPath, mermaidSource, System.Text.Encoding.UTF8, ct);

            // No working directory or PATH is set, so npx runs in the current directory with this
            // process's own PATH. -y skips npx's install prompt.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = npxCmd,
                Arguments = $"-y @mermaid-js/mermaid-cli@10.9.1 -i \"{inputPath}\" -o \"{outputPath}\" -b none -f svg",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = new System.Diagnostics.Process { StartInfo = psi };

            var stdout = new System.Text.StringBuilder();
            var stderr = new System.Text.StringBuilder();
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

            try { if (!proc.Start()) return (false, "Failed to start '" + npxCmd + "'."); }
            catch (Exception ex) { return (false, "Failed to launch " + npxCmd + ": " + ex.Message); }

            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // mermaid-cli downloads/installs Chromium the first time. Give it room.
            using var cancelRegistration = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
            // Blocks a pool thread for up to 120 s. The token passed to Task.Run only matters
            // before the wait starts: an already-cancelled token makes the await throw after the
            // temp files are removed. A later cancellation kills the tree through the
            // registration, the wait returns true, and the exit-code branch reports the failure.
            var exited = await System.Threading.Tasks.Task.Run(() => proc.WaitForExit(120000), ct);
            if (!exited)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (false, "mermaid-cli timed out after 120s");
            }

            // Prefers stderr, then stdout, then a fixed text, so the message is never empty.
            if (proc.ExitCode != 0)
            {
                var message = stderr.ToString().Trim();
                if (string.IsNullOrWhiteSpace(message)) message = stdout.ToString().Trim();
                if (string.IsNullOrWhiteSpace(message)) message = "Unknown error running mermaid-cli.";
                return (false, message);
            }

            // A zero exit code is not enough on its own; the output file must also exist.
            if (!System.IO.File.Exists(outputPath))
                return (false, "mermaid-cli did not produce an output SVG file.");

            return (true, null);
        }
        finally
        {
            // Runs on every return and exception path after the file names are made. The shared
            // temp folder itself is left in place.
            try { if (System.IO.File.Exists(inputPath)) System.IO.File.Delete(inputPath); } catch { }
            try { if (System.IO.File.Exists(outputPath)) System.IO.File.Delete(outputPath); } catch { }
        }
    }
}
