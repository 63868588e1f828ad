/*
 * Runs a project's backend and frontend dev processes as one switchable app and publishes their
 * combined state as status snapshots. RunAndStreamStatusAsync switches the app on, starts
 * BackendLoopAsync and FrontendLoopAsync as background tasks, and then polls a queue that
 * EnqueueSnapshot fills on every state change, yielding only snapshots that differ from the last
 * one sent. The two loops hand off through task completion sources: the backend publishes first
 * its port and then its base URL, and the frontend waits for both before it launches the dev
 * server and, for desktop projects, an Electron window. Run state is held in fields guarded by
 * _lock, and the problems collected from events decide both the overall state and a suggested next
 * step. TurnOffAsync cancels the run, waits for both loops and checks that the recorded processes
 * have exited, while a per-directory task cache lets npm install start in the background before
 * any run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.BuildAndRun;
using Contracts.Dto.Tasks;
using Microsoft.Extensions.Primitives;

namespace App.Local.Managers
{
    /// <summary>
    /// Holds the state of at most one run at a time. _isOn is checked and set under _lock, so a
    /// second switch-on is rejected, and every per-run field below is reset when a new run starts.
    /// </summary>
    public class AppRunManager : IManagerService, IAsyncDisposable
    {
        private readonly SourceControlEngine _sourceControlEngine;
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        private readonly LocalizerFactory _localizerFactory;
        /// <summary>
        /// The localizer factory is used in two ways: synchronously for status text built under the
        /// lock, and asynchronously at the start of each background loop and install task.
        /// </summary>
        public AppRunManager(SourceControlEngine sourceControlEngine, CloudServiceAccessor cloudServiceAccessor, LocalizerFactory localizerFactory)
        {
            _sourceControlEngine = sourceControlEngine;
            _cloudServiceAccessor = cloudServiceAccessor;
            _localizerFactory = localizerFactory;
        }

        /// <summary>
        /// Maps the full path of a react-app directory to the npm install task now running there.
        /// Keys compare case-insensitively, so two paths that differ only in letter case share one
        /// entry. An entry is removed when its task ends, so a missing key means no install is
        /// pending for that directory.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _frontendInstallTasksByDir =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts npm install in the background for the project's react-app directory.
        /// This allows browsing and code view while npm dependencies install.
        /// </summary>
        [RequireAuthenticated]
        public Task<OperationResultDto> StartFrontendNpmInstallInBackgroundAsync(ProjectNameIdDto dto)
        {
            try
            {
                // A missing DTO or a blank project name still reports success with an empty
                // message, so the caller gets the same answer whether an install was scheduled or
                // skipped.
                if (dto is null || string.IsNullOrWhiteSpace(dto.ProjectName))
                    return Task.FromResult(new OperationResultDto { Success = true, Message = string.Empty });

                // Returns as soon as the install is scheduled. The install runs on a pool thread
                // and nothing here awaits it; FrontendLoopAsync is what waits for it later.
                var projectRootPath = ProjectPathHelper.GetProjectRoot(dto.ProjectName);
                StartInstallInBackground(projectRootPath);
                return Task.FromResult(new OperationResultDto { Success = true, Message = string.Empty });
            }
            catch
            {
                // Even if install fails, we respond success and let the user browse the code.
                // The normal run flow will determine the reported error.
                return Task.FromResult(new OperationResultDto { Success = true, Message = string.Empty });
            }
        }

        /// <summary>
        /// Schedules at most one npm install per react-app directory. FrontendLoopAsync later finds
        /// the same entry through WaitForAnyInstallAsync and waits for it before it starts the dev
        /// server, so the two share one key scheme.
        /// </summary>
        private void StartInstallInBackground(string projectRootPath)
        {
            if (string.IsNullOrWhiteSpace(projectRootPath))
                return;

            var reactAppDir = Path.Combine(projectRootPath, "react-app");
            // The key must be built exactly as in WaitForAnyInstallAsync, through the same
            // Path.Combine and NormalizeDirKey steps, or the frontend loop would not find the
            // running install.
            var key = NormalizeDirKey(reactAppDir);
            if (string.IsNullOrWhiteSpace(key))
                return;

            // GetOrAdd makes one install per directory, so repeated calls while an install is
            // running share one task. The lock keeps two calls from both running the factory.
            lock (_frontendInstallTasksByDir)
            _ = _frontendInstallTasksByDir.GetOrAdd(key, _ =>
            {
                // Localizer creation, the Node tool check and npm install all run inside Task.Run,
                // off the caller's thread. If the tools are missing the task ends at once without
                // creating the directory, and any exception is swallowed so the task always
                // completes normally.
                var installTask = Task.Run(async () =>
                {
                    try
                    {
                        var loc = await _localizerFactory.CreateAsync();
                        FrontendToolsNotInstalledEvent? toolsErr =
                            NodeProcessAccessor.EnsureNodeToolsInstalled(loc);
                        if (toolsErr is not null)
                            return;

                        // Creates react-app if it is missing, because npm install runs inside that
                        // directory.
                        Directory.CreateDirectory(key);
                        await NodeProcessAccessor.RunNpmInstallAsync(key, CancellationToken.None);
                    }
                    catch
                    {
                        // Keep navigation unblocked; app run flow reports failures.
                    }
                });

                // The continuation removes the entry when the install task ends, so a later call
                // can start a fresh install. It runs synchronously on whatever thread completes
                // the task, and it is not linked to any cancellation.
                installTask.ContinueWith(
                    _ =>
                    {
                        _frontendInstallTasksByDir.TryRemove(key, out _);
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                return installTask;
            });
        }

        /// <summary>
        /// Returns the pending install task for this project's react-app, wrapped so that the token
        /// can end the wait, or a completed task when nothing is pending. Cancelling the token
        /// stops only the waiting; the install itself keeps running.
        /// </summary>
        private Task WaitForAnyInstallAsync(string projectRootPath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(projectRootPath))
                return Task.CompletedTask;

            var reactAppDir = Path.Combine(projectRootPath, "react-app");
            var key = NormalizeDirKey(reactAppDir);
            if (string.IsNullOrWhiteSpace(key))
                return Task.CompletedTask;

            return !_frontendInstallTasksByDir.TryGetValue(key, out Task? installTask)
                ? Task.CompletedTask
                : installTask.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Builds the dictionary key: the trimmed path made absolute, so a relative path is
        /// resolved against the current directory. Blank input gives an empty string, which callers
        /// treat as no key. If GetFullPath throws, the trimmed raw path is used instead.
        /// </summary>
        private static string NormalizeDirKey(string reactAppDir)
        {
            if (string.IsNullOrWhiteSpace(reactAppDir))
                return string.Empty;

            try
            {
                return Path.GetFullPath(reactAppDir.Trim());
            }
            catch
            {
                return reactAppDir.Trim();
            }
        }

        /// <summary>
        /// Synchronous localizer for the status helpers. They build their text while holding _lock,
        /// and C# does not allow await inside a lock statement, so they cannot use the async
        /// factory method.
        /// </summary>
        private ILocalizer CreateLocalizer() => _localizerFactory.Create();

        // Synchronization root for state access
        private readonly object _lock = new();

        // Volatile flag read by stream/engine consumers without locking
        private volatile bool _isOn;

        // Cancellation and tasks representing the two event streams
        private CancellationTokenSource? _masterCts;
        /// <summary>
        /// Set together with _frontendTask when the loops start, and cleared by TurnOffAsync or
        /// FinalizeCompletedRunAsync. The status stream treats a null task as already finished.
        /// </summary>
        private Task? _backendTask;
        private Task? _frontendTask;
        
        // Port handshake: frontend waits until backend selects a port (or is cancelled)
        private TaskCompletionSource<int>? _backendPortTcs;
        /// <summary>
        /// Completed with the backend's normalized base URL when ApplicationStartedEvent arrives,
        /// and awaited by FrontendLoopAsync as proof that the listener is ready. Like the port
        /// source, it runs continuations asynchronously, so completing it does not run the
        /// frontend's code inline on the backend loop.
        /// </summary>
        private TaskCompletionSource<string>? _backendBaseUrlTcs;
        /// <summary>
        /// Set only when the user declines the development certificate. While it is set and the run
        /// is still on, snapshots report Stopping, and FinalizeCompletedRunAsync turns it into
        /// _hasTerminalStartupFailure once both loops have ended.
        /// </summary>
        private bool _stopAfterStartupFailure;
        /// <summary>
        /// Marks a run that ended through a startup failure and is now off but not yet
        /// acknowledged. Snapshots report Error, and the next TurnOffAsync clears the problems
        /// instead of returning early.
        /// </summary>
        private bool _hasTerminalStartupFailure;

        // Known runtime properties
        private int _backendPort;            // 0 unknown
        /// <summary>
        /// Written by the backend loop from ApplicationStartedEvent. A non-empty value is what
        /// FrontendLoopAsync reads as confirmation that the backend is listening.
        /// </summary>
        private string? _backendUrl;            // e.g. https://localhost:54301/
        private string? _frontendUrl;           // e.g. http://localhost:5173
        /// <summary>
        /// Process ids recorded from the started events. TurnOffAsync reads them under the lock to
        /// check afterwards that each process has really exited.
        /// </summary>
        private int? _backendProcessId;
        private int? _frontendProcessId;
        /// <summary>
        /// Set once per run, under _lock, when the Electron window is launched; null means no
        /// window has been started yet.
        /// </summary>
        private int? _electronProcessId;
        /// <summary>
        /// The previous handle is disposed and cleared at the next switch-on.
        /// </summary>
        private IDisposable? _electronJob; // cleanup Electron job handle
        /// <summary>
        /// Each log tail keeps at most this many of the newest lines; PushLogLine trims the oldest.
        /// </summary>
        private const int LogTailLimit = 200;
        /// <summary>
        /// Problem codes that RecomputeNextStep matches, ignoring case, to choose a specific next
        /// step.
        /// </summary>
        private const string SetupCodeDevCert = "dev-cert";
        private const string SetupCodeNpmInstall = "npm-install";
        /// <summary>
        /// Taken from the cloud project's flavor at switch-on. When true, the frontend URL is
        /// withheld from snapshots and an Electron window is opened instead.
        /// </summary>
        private bool _isDesktopElectronProject;
        /// <summary>
        /// Becomes true at the first TypeScript diagnostics event. Until then a
        /// FrontendStartedEvent leaves the frontend in Starting instead of Running.
        /// </summary>
        private bool _hasReceivedTypeScriptDiagnosticsSnapshot;
        /// <summary>
        /// The problems added by the latest TypeScript snapshot. The next snapshot removes exactly
        /// these from _problems, and Vite batch handling leaves them in place.
        /// </summary>
        private readonly List<ProblemDto> _lastFrontendTypeScriptProblems = new();

        // Internal view
        private SubsystemStatus _be = new(SubsystemState.Off);
        /// <summary>
        /// Both subsystem views are immutable records, replaced with 'with' expressions while _lock
        /// is held.
        /// </summary>
        private SubsystemStatus _fe = new(SubsystemState.Off);
        /// <summary>
        /// Derived from _problems by RecomputeNextStep; null when no problem calls for an action.
        /// </summary>
        private NextStepDto? _nextStep;
        /// <summary>
        /// Recorded at switch-on and on each GetStatusAsync call.
        /// </summary>
        private string? _lastProjectRoot;
        /// <summary>
        /// Compared case-insensitively in GetStatusAsync. It keeps its value after TurnOffAsync, so
        /// a later status call for the same project still gets the last aggregate state rather than
        /// the plain Off status.
        /// </summary>
        private string? _activeProjectName;
        /// <summary>
        /// Bounded by LogTailLimit and copied into every snapshot.
        /// </summary>
        private readonly List<string> _backendLogTail = new();
        private readonly List<string> _frontendLogTail = new();
        /// <summary>
        /// Deduplicated by AddProblem. While the app is on, any entry at all makes the overall
        /// state Error.
        /// </summary>
        private readonly List<ProblemDto> _problems = new();

        // Outbound status distribution queue to the Engine/stream handler
        private readonly ConcurrentQueue<AppRunStatusDto> _updates = new();

        // Limited subsystem status used in the internal manager
        private sealed record SubsystemStatus(
            SubsystemState State,
            string? Url = null,
            int? Port = null,
            string? LastError = null,
            string? LastEvent = null,
            int RestartCount = 0
        );

        /// <summary>
        /// Starts the application (Switch On) and emits status updates as an async stream until shutdown.
        /// </summary>
        public async IAsyncEnumerable<AppRunStatusDto> RunAndStreamStatusAsync(
            StartAppRunRequestDto request)
        {
            // As this is an async iterator, the argument checks run when enumeration starts, not
            // when the method is called.
            var loc = CreateLocalizer();
            if (request is null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.ProjectName)) throw new ArgumentException(loc.T(LocalStringKey.AppRun_ProjectNameRequired), nameof(request));

            // An early check, so a second caller fails before the certificate probe runs. Nothing
            // is reserved yet, so the check is repeated before the switch is claimed.
            lock (_lock)
            {
                if (_isOn) throw new InvalidOperationException(loc.T(LocalStringKey.AppRun_ApplicationAlreadyOn));
            }

            string projectRootPath = Utilities.ProjectPathHelper.GetProjectRoot(request.ProjectName);

            bool devCertTrusted;
            // The probe decides whether to warn and stop. A FileNotFoundException counts as
            // trusted and lets the run go on, while any other failure counts as untrusted.
            try
            {
                devCertTrusted = DotnetProcessAccessor.IsDevelopmentCertificateTrusted(loc);
            }
            catch (FileNotFoundException)
            {
                devCertTrusted = true;
            }
            catch
            {
                devCertTrusted = false;
            }

            // Unless the caller chose to continue past the warning, one Off snapshot flagged
            // RequiresDevCertificateTrustWarning is yielded and the stream ends. No run state has
            // been changed, so the caller can retry with ContinueAfterDevCertificateWarning set.
            if (!devCertTrusted && !request.ContinueAfterDevCertificateWarning)
            {
                var warningText = loc.T(LocalStringKey.AppRun_DevCertTrustWarningStatus);
                yield return new AppRunStatusDto
                {
                    Overall = AppOverallState.Off,
                    IsOn = false,
                    TimestampUtc = DateTime.UtcNow,
                    Backend = new SubsystemSummaryDto
                    {
                        State = SubsystemState.Off,
                        LastEvent = warningText
                    },
                    Frontend = new SubsystemSummaryDto
                    {
                        State = SubsystemState.Off,
                        LastEvent = warningText
                    },
                    RequiresDevCertificateTrustWarning = true,
                    Checklist = new List<string> { warningText }
                };
                yield break;
            }

            // Claims the switch under the lock before the cloud calls. A concurrent start now
            // fails, and a TurnOffAsync that runs during those awaits can set _isOn back to false.
            lock (_lock)
            {
                if (_isOn) throw new InvalidOperationException(loc.T(LocalStringKey.AppRun_ApplicationAlreadyOn));
                _isOn = true;
                _stopAfterStartupFailure = false;
                _hasTerminalStartupFailure = false;
                _lastProjectRoot = projectRootPath;
            }

            // Secrets are requested only when ProjectId and TaskId are both present and non-empty.
            // Any failure leaves them null, and both loops then run without extra environment
            // variables.
            TaskSecretsForLocalRunDto? secrets = null;
            if (request.ProjectId is { } pid && pid != Guid.Empty &&
                request.TaskId is { } tid && tid != Guid.Empty)
            {
                try
                {
                    secrets = await _cloudServiceAccessor.InvokeCloudMethodAsync<TaskSecretsForLocalRunDto>(
                        serviceName: "ProjectManager",
                        methodName: "GetSecretsForLocalRunAsync",
                        payload: new GetTaskSecretsForLocalRunRequestDto
                        {
                            ProjectId = pid,
                            TaskId = tid
                        },
                        false,
                        true,
                        true);
                }
                catch
                {
                    // ignore; secrets optional
                }
            }

            var isDesktopElectron = false;
            // The flavor lookup needs only ProjectId. A failed call or a missing flavor both mean
            // a run without Electron.
            if (request.ProjectId is { } projId && projId != Guid.Empty)
            {
                try
                {
                    var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                        serviceName: "ProjectManager",
                        methodName: "GetProjectFull",
                        payload: new ProjectIdDto
                        {
                            ProjectId = projId
                        },
                        false,
                        false,
                        false);

                    isDesktopElectron = project?.Flavor?.IsDesktopElectron ?? false;
                }
                catch
                {
                    // ignore; flavor is optional
                    isDesktopElectron = false;
                }
            }

            // No lock was held during the awaits above, so the switch may have been turned off
            // meanwhile. In that case the stream ends with a plain Off snapshot and no processes
            // are started.
            bool switchedOffDuringStartup = false;
            lock (_lock)
            {
                if (!_isOn)
                {
                    switchedOffDuringStartup = true;
                }
                else
                {
                    // Each run gets fresh cancellation and handshake sources, and every per-run
                    // field is reset, so URLs, process ids, problems and logs from an earlier run
                    // cannot appear in this one.
                    _masterCts = new CancellationTokenSource();
                    _backendPortTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _activeProjectName = request.ProjectName;
                    _backendBaseUrlTcs =
                        new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _backendPort = 0;
                    _backendUrl = null;
                    _frontendUrl = null;
                    _backendProcessId = null;
                    _frontendProcessId = null;
                    _electronProcessId = null;

                    // Releases the previous run's Electron job handle; any error from disposing it
                    // is ignored.
                    try { _electronJob?.Dispose(); } catch { /* ignore */ }
                    _electronJob = null;

                    _isDesktopElectronProject = isDesktopElectron;
                    _hasReceivedTypeScriptDiagnosticsSnapshot = false;
                    _lastFrontendTypeScriptProblems.Clear();
                    _problems.Clear();
                    _nextStep = null;
                    _backendLogTail.Clear();
                    _frontendLogTail.Clear();
                    // Drops any snapshots queued by an earlier run, so this stream starts from the
                    // Switch On snapshot.
                    while (_updates.TryDequeue(out _)) { }
                    _be = _be with { State = SubsystemState.Starting, LastEvent = loc.T(LocalStringKey.AppRun_StartingBackend) };
                    _fe = _fe with { State = SubsystemState.Off, LastEvent = loc.T(LocalStringKey.AppRun_WaitingForBackendPort) };
                    EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOn));

                    // The loops use this local copy of the token source, because TurnOffAsync and
                    // FinalizeCompletedRunAsync may set _masterCts to null while they run.
                    // FinalizeCompletedRunAsync is started without being awaited, and it compares
                    // its source with _masterCts so that it acts only on the current run.
                    var runCts = _masterCts;
                    _backendTask = Task.Run(() => BackendLoopAsync(projectRootPath, secrets?.BackEndEnvVars, runCts.Token));
                    _frontendTask = Task.Run(() => FrontendLoopAsync(projectRootPath, secrets?.FrontEndEnvVars, runCts.Token));
                    _ = FinalizeCompletedRunAsync(_backendTask, _frontendTask, runCts);
                }
            }

            if (switchedOffDuringStartup)
            {
                yield return new AppRunStatusDto
                {
                    Overall = AppOverallState.Off,
                    IsOn = false,
                    TimestampUtc = DateTime.UtcNow,
                    Backend = new SubsystemSummaryDto { State = SubsystemState.Off },
                    Frontend = new SubsystemSummaryDto { State = SubsystemState.Off },
                    RequiresDevCertificateTrustWarning = false,
                    Checklist = null
                };
                yield break;
            }

            // Polls every 50 ms and drains the whole queue, keeping only the newest snapshot, so a
            // burst of updates becomes one item. A snapshot is yielded only when DeepEqual finds
            // it differs from the last one yielded, and DeepEqual ignores timestamps and LastEvent
            // texts, so note-only changes are not streamed.
            AppRunStatusDto? last = null;
            while (true)
            {
                await Task.Delay(50).ConfigureAwait(false);
                AppRunStatusDto? dto = null;
                while (_updates.TryDequeue(out AppRunStatusDto? d)) dto = d;

                if (dto is not null && !DeepEqual(last, dto))
                {
                    last = dto;
                    yield return dto;
                }

                // End stream when shutting down and both loops concluded
                if (!_isOn && (_backendTask?.IsCompleted ?? true) && (_frontendTask?.IsCompleted ?? true))
                    yield break;
            }
        }

        /// <summary>
        /// Returns the current status. If the project name is not the active project, returns OFF status.
        /// </summary>
        public Task<AppRunStatusDto> GetStatusAsync(GetAppRunStatusRequestDto request)
        {
            var loc = CreateLocalizer();
            if (request is null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.ProjectName)) throw new ArgumentException(loc.T(LocalStringKey.AppRun_ProjectNameRequired), nameof(request));

            // The path is resolved outside the lock; only the field update and the DTO build run
            // inside it.
            string projectRootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            lock (_lock)
            {
                _lastProjectRoot = projectRootPath;
                // A different project name, or no active project at all, gets a fresh Off status
                // built without reading any run state.
                if (!string.Equals(request.ProjectName, _activeProjectName, StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult(CreateOffStatusDto());
                return Task.FromResult(ToAggregateDto());
            }
        }

        /// <summary>
        /// Returns the current status regardless of last project root (fallback to 'off' if never ran).
        /// </summary>
        public Task<AppRunStatusDto> GetLatestStatusAsync()
        {
            lock (_lock)
            {
                // Builds the aggregate from the current state. Before any run both subsystems are
                // Off and no terminal failure is set, so the overall state comes out as Off.
                return Task.FromResult(ToAggregateDto());
            }
        }

        /// <summary>
        /// Graceful shutdown of both loops; waits for completion.
        /// </summary>
        public async Task TurnOffAsync()
        {
            ILocalizer loc = CreateLocalizer();
            CancellationTokenSource? ctsSnapshot = null;
            Task? beTask = null;
            Task? feTask = null;
            int? bePid = null;
            int? fePid = null;
            int? electronPid = null;

            lock (_lock)
            {
                // When the app is already off, the only work left is acknowledging a terminal
                // startup failure: problems, next step and both subsystems are reset and an Off
                // snapshot is queued.
                if (!_isOn)
                {
                    if (!_hasTerminalStartupFailure)
                        return; // Already OFF

                    _hasTerminalStartupFailure = false;
                    _problems.Clear();
                    _nextStep = null;
                    _be = new SubsystemStatus(SubsystemState.Off);
                    _fe = new SubsystemStatus(SubsystemState.Off);
                    EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOff));
                    return;
                }

                // Switches off and queues a Stopping snapshot first. It then captures everything
                // needed for the shutdown and clears the run fields, so a new run can start
                // without sharing these objects.
                _isOn = false;
                _stopAfterStartupFailure = false;
                _hasTerminalStartupFailure = false;
                _be = _be with { State = SubsystemState.Stopping, LastEvent = loc.T(LocalStringKey.AppRun_Stopping) };
                _fe = _fe with { State = SubsystemState.Stopping, LastEvent = loc.T(LocalStringKey.AppRun_Stopping) };
                EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOff));

                ctsSnapshot = _masterCts;
                beTask = _backendTask;
                feTask = _frontendTask;

                // Capture PIDs for kill after cancel
                bePid = _backendProcessId;
                fePid = _frontendProcessId;
                electronPid = _electronProcessId;

                // Clean references; loops completed safely via finally
                _masterCts = null;
                _backendTask = null;
                _frontendTask = null;
                _backendPortTcs = null;
                _backendBaseUrlTcs = null;
            }

            // Cancelling the captured source makes both loops leave their event streams; an
            // exception from Cancel is ignored.
            try { ctsSnapshot?.Cancel(); } catch { /* ignore */ }

            try
            {
                // Waits for both loops to end; a null task counts as already finished.
                await Task.WhenAll(
                    beTask ?? Task.CompletedTask,
                    feTask ?? Task.CompletedTask
                );
            }
            catch
            {
                // Loops already handle their exceptions; this is just to wait for completion.
            }

            // Verify PIDs are gone and kill if needed. Throw an exception if this fails to ward against cruft & zombies.
            var notStopped = new List<string>();

            // The backend and frontend processes are only checked here. The Electron process tree
            // is killed explicitly and then checked again.
            if (bePid.HasValue && IsProcessAlive(bePid.Value)) notStopped.Add($"backend(pid={bePid.Value})");
            if (fePid.HasValue && IsProcessAlive(fePid.Value)) notStopped.Add($"frontend(pid={fePid.Value})");
            if (electronPid.HasValue && IsProcessAlive(electronPid.Value))
            {
                try
                {
                    using var p = Process.GetProcessById(electronPid.Value);
                    Utilities.ProcessUtilities.KillProcessTree(p);
                }
                catch { /* ignore */ }

                if (IsProcessAlive(electronPid.Value)) notStopped.Add($"electron(pid={electronPid.Value})");
            }

            // If any process is still alive the method throws, and the final Stopped snapshot is
            // never queued. Example message: "Failed to stop: backend(pid=1234) is still running."
            if (notStopped.Count > 0)
            {
                throw new InvalidOperationException("Failed to stop: " + string.Join(", ", notStopped) + " is still running.");
            }

            lock (_lock)
            {
                // Reached only once every recorded process is gone. The states stay Stopping or
                // Error, and neither counts as alive in ComputeOverall, so the overall state now
                // reads Off.
                _be = _be with { LastEvent = loc.T(LocalStringKey.AppRun_Stopped) };
                _fe = _fe with { LastEvent = loc.T(LocalStringKey.AppRun_Stopped) };
                EnqueueSnapshot(loc.T(LocalStringKey.AppRun_AllProcessesStopped));
            }
        }

        /// <summary>
        /// Both disposal entry points only call TurnOffAsync, so disposing can throw the same
        /// "Failed to stop" exception.
        /// </summary>
        [InternalOnly]
        public async Task DisposeAsync()
        {
            await TurnOffAsync();
        }

        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            await TurnOffAsync();
        }

        /// <summary>
        /// Backend loop: runs 'dotnet run' and updates the status, accepts the first port.
        /// </summary>
        private async Task BackendLoopAsync(
            string projectRoot,
            Dictionary<string, string>? extraEnv,
            CancellationToken ct)
        {
            var loc = await _localizerFactory.CreateAsync();
            int restartCount = 0;
            // Tracks whether the port source got a real port. Every exit path that leaves this
            // false first completes the source with 0, so the frontend loop never waits forever on
            // a backend that failed early.
            bool portAnnounced = false;

            try
            {
                // The same token goes to the accessor and to WithCancellation. Returning from
                // inside the switch leaves the await foreach, which disposes the event stream.
                await foreach (var ev in DotnetProcessAccessor.RunProjectBackend(projectRoot, ct, loc, extraEnv).WithCancellation(ct))
                {
                    switch (ev)
                    {
                        // Setup failures end the loop after recording a setup problem, which also
                        // puts the backend in Error.
                        case ToolsNotInstalledEvent err:
                            AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_ToolsNotInstalled), DescribeEvent(err)));
                            if (!portAnnounced) TrySetPort(0);
                            return;

                        case UserDeniedCertificateEvent cert:
                            // The dev-cert code makes RecomputeNextStep offer the trust action.
                            // Only this failure also marks the run for automatic switch-off once
                            // both loops have ended.
                            AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_DevCertNotTrusted), DescribeEvent(cert)), SetupCodeDevCert);
                            MarkStartupFailureForShutdown();
                            if (!portAnnounced) TrySetPort(0);
                            return;

                        case DotnetRestoreFailedEvent restore:
                            AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_RestoreFailed), DescribeEvent(restore)));
                            if (!portAnnounced) TrySetPort(0);
                            return;

                        // The first PortSelectedEvent completes the port handshake. Later ones
                        // still update _backendPort and the note, but TrySetPort ignores them
                        // because the source is already complete.
                        case PortSelectedEvent pr:
                            _backendPort = pr.Port;
                            TrySetPort(pr.Port);
                            portAnnounced = true;
                            SetBackendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendPortSelected), pr.Port));
                            break;

                        case BackendProcessStartedEvent be:
                            // Taken under the lock because TurnOffAsync reads this id while
                            // holding it.
                            lock (_lock)
                            {
                                _backendProcessId = be.ProcessId;
                            }

                            break;

                        case BuildErrorEvent be:
                            AddBackendBuildProblem(be);
                            break;

                        // Warnings change only the note and the log; they never add a problem or
                        // change the state.
                        case BuildWarningEvent bw:
                            var w = FormatDiag(bw.FilePath, bw.LineNumber, bw.ColumnNumber, bw.ErrorCode, bw.Message);
                            SetBackendNote(w);
                            AppendBackendLog($"warning{(string.IsNullOrWhiteSpace(bw.ErrorCode) ? "" : $" {bw.ErrorCode}")}: {w}");
                            break;
                        
                        // A cleared build sets the backend back to Running with whatever URL is
                        // known, and removes its build, runtime, crash and setup problems.
                        case BackendBuildClearedEvent clear:
                            SetBackendRunning(_backendUrl, restartCount);
                            ClearProblemsFor(ProblemTarget.Backend);
                            if (!string.IsNullOrWhiteSpace(clear.Message))
                            {
                                SetBackendNote(clear.Message);
                                AppendBackendLog(clear.Message);
                            }
                            break;

                        // Each restart raises the count shown in snapshots and sets Starting until
                        // the next ApplicationStartedEvent or clear.
                        case ProcessRestartedEvent r:
                            restartCount++;
                            SetBackendStarting(string.Format(loc.T(LocalStringKey.AppRun_HotReloadRestart), DescribeEvent(r)), restartCount);
                            break;

                        case ApplicationStartedEvent s:
                            _backendUrl = NormalizeBackendBaseUrl(s.ListeningUrl, _backendPort);
                            SetBackendRunning(_backendUrl, restartCount);
                            TrySetBackendBaseUrl(_backendUrl, _backendPort);
                            ClearProblemsFor(ProblemTarget.Backend);
                            break;

                        case RunningLogEvent l:
                            AppendBackendLog(l.Message);
                            SetBackendNote(l.Message);
                            break;

                        case ApplicationTerminatedEvent term:
                        {
                            // A termination caused by cancellation is a normal stop. Otherwise the
                            // reason, or a message built from the exit code, is recorded as a
                            // runtime problem.
                            if (!portAnnounced) TrySetPort(0);

                            if (ct.IsCancellationRequested)
                            {
                                SetBackendStopped(loc.T(LocalStringKey.AppRun_TerminatedByCancellation));
                                return;
                            }

                            var why = term.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), term.ExitCode);
                            SetBackendStopped(why);
                            AddRuntimeProblem(ProblemTarget.Backend, why);
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation that arrives outside an event also completes a pending handshake
                // and marks the backend as stopping.
                if (!portAnnounced) TrySetPort(0);
                SetBackendStopped(loc.T(LocalStringKey.AppRun_Cancelled));
            }
            catch (Exception ex)
            {
                // Other exceptions become a runtime problem instead of being rethrown, so the task
                // completes normally for FinalizeCompletedRunAsync and TurnOffAsync.
                if (!portAnnounced) TrySetPort(0);
                AddRuntimeProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_BackendLoopCrashed), ex.Message));
            }
        }

        /// <summary>
        /// Called only from the backend loop when the user declines the certificate.
        /// </summary>
        private void MarkStartupFailureForShutdown()
        {
            lock (_lock)
            {
                _stopAfterStartupFailure = true;
            }
        }

        /// <summary>
        /// Runs once per run, after both loops finish. It acts only when this run is still current
        /// (same token source) and a startup failure was marked; in every other case TurnOffAsync
        /// handles the shutdown.
        /// </summary>
        private async Task FinalizeCompletedRunAsync(
            Task backendTask,
            Task frontendTask,
            CancellationTokenSource runCts)
        {
            try
            {
                await Task.WhenAll(backendTask, frontendTask).ConfigureAwait(false);
            }
            catch
            {
                // Both loops publish their terminal state internally.
            }

            lock (_lock)
            {
                if (!ReferenceEquals(_masterCts, runCts) || !_stopAfterStartupFailure)
                    return;

                // Startup failures are different from service crashes: the workbench should remain
                // visible so the user can inspect logs/errors and click Off to acknowledge them.
                _isOn = false;
                _stopAfterStartupFailure = false;
                _hasTerminalStartupFailure = true;
                _masterCts = null;
                _backendTask = null;
                _frontendTask = null;
                _backendPortTcs = null;
                _backendBaseUrlTcs = null;
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Frontend loop: waits for backend port, then runs 'npm run dev -- ...' with BACKEND_URL and updates the status.
        /// </summary>
        private async Task FrontendLoopAsync(
            string projectRoot,
            Dictionary<string, string>? extraViteEnv,
            CancellationToken ct)
        {
            var loc = await _localizerFactory.CreateAsync();
            int port;
            try
            {
                SetFrontendNote(loc.T(LocalStringKey.AppRun_WaitingForBackendPort));
                // The port source is created before this loop is started. The wait ends with the
                // backend's port, with 0 on a backend failure, or with cancellation.
                port = await _backendPortTcs!.Task.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendPort));
                return;
            }

            // A port of 0 or less is the backend's signal that it failed before choosing a port,
            // so the dev server is never started.
            if (port <= 0)
            {
                SetFrontendStopped(loc.T(LocalStringKey.AppRun_BackendPortUnavailableSkippingFrontend));
                return;
            }

            SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendPortReceivedWaitingForReady), port));
            string backendBaseUrl;
            try
            {
                // Waits for the listener to be ready. After 45 seconds it falls back to a URL
                // built from the port.
                backendBaseUrl = await WaitForBackendBaseUrlAsync(port, ct);
            }
            catch (OperationCanceledException)
            {
                SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendReadiness));
                return;
            }

            // Tells a real ApplicationStartedEvent apart from the fallback URL; it is used only to
            // choose the note text.
            bool backendConfirmed;
            lock (_lock)
            {
                backendConfirmed = !string.IsNullOrWhiteSpace(_backendUrl);
            }

            try
            {
                // Waits for a background npm install started by
                // StartFrontendNpmInstallInBackgroundAsync, so the dev server does not start while
                // that install is still running.
                await WaitForAnyInstallAsync(projectRoot, ct);
            }
            catch (OperationCanceledException)
            {
                SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendReadiness));
                return;
            }

            if (backendConfirmed)
            {
                SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendReadyLaunchingFrontend), backendBaseUrl));
            }
            else
            {
                SetFrontendNote(string.Format(
                    loc.T(LocalStringKey.AppRun_BackendStillStartingLaunchingFrontendFallback),
                    backendBaseUrl));
            }

            int restartCount = 0;
            // The frontend enters Starting here. It reaches Running only through
            // FrontendStartedEvent after a TypeScript snapshot, a clean diagnostics event, or a
            // build-cleared event.
            SetFrontendStarting(
                string.Format(loc.T(LocalStringKey.AppRun_StartingDevServer), backendBaseUrl),
                restartCount);
            bool sawStarted = false;

            try
            {
                // The caller's dictionary is copied and passed on only when it has entries; an
                // empty or missing one becomes null.
                Dictionary<string, string>? local = null;
                if (extraViteEnv is not null && extraViteEnv.Count > 0)
                    local = new Dictionary<string, string>(extraViteEnv);

                await foreach (RunFrontendOutputEvent ev in NodeProcessAccessor
                                   .RunFrontendAsync(projectRoot, backendBaseUrl, ct, loc, local)
                                   .WithCancellation(ct))
                {
                    switch (ev)
                    {
                        case FrontendToolsNotInstalledEvent toolErr:
                            AddSetupProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_NodeToolsNotInstalled), toolErr.Details));
                            return;

                        // The npm-install code makes RecomputeNextStep suggest running "npm
                        // install". Both setup failures end the loop.
                        case FrontendDependenciesInstallFailedEvent install:
                            AddSetupProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_NpmInstallFailedTail), install.ErrorText), SetupCodeNpmInstall);
                            return;

                        case FrontendProcessStartedEvent fps:
                            lock (_lock)
                            {
                                _frontendProcessId = fps.ProcessId;
                            }
                            break;

                        // A single error event adds one problem, while a batch event replaces all
                        // frontend build problems that did not come from TypeScript.
                        case FrontendBuildErrorEvent be:
                            AddFrontendBuildProblem(be);
                            break;

                        case FrontendBuildErrorBatchEvent batch:
                            lock (_lock)
                            {
                                ReplaceFrontendBuildProblems(batch.Errors);
                            }
                            break;

                        case FrontendTypeScriptDiagnosticsEvent typeScriptDiagnostics:
                            // The flag is set before the snapshot is applied, so any later
                            // FrontendStartedEvent may go straight to Running.
                            _hasReceivedTypeScriptDiagnosticsSnapshot = true;
                            lock (_lock)
                            {
                                ReplaceFrontendTypeScriptProblems(typeScriptDiagnostics.Diagnostics);
                            }
                            break;

                        case FrontendStartedEvent started:
                            // Recorded so a later termination counts as a stop and not as a
                            // failure to start.
                            sawStarted = true;

                            // Start the Electron window
                            if (_isDesktopElectronProject && !string.IsNullOrWhiteSpace(started.Url))
                            {
                                try
                                {
                                    lock (_lock)
                                    {
                                        // Only start Electron once; keep instance alive for shared ct
                                        if (_electronProcessId is null)
                                        {
                                            // Started under _lock and only when no Electron id is
                                            // recorded yet, so repeated started events within one
                                            // run reuse the first window. The job handle is kept
                                            // so the next switch-on can dispose it.
                                            var reactAppDir = Path.Combine(projectRoot, "react-app");
                                            var (proc, job) = NodeProcessAccessor.StartElectron(
                                                reactAppDir: reactAppDir,
                                                electronStartUrl: started.Url,
                                                localizer: loc,
                                                cancellationToken: ct);

                                            _electronProcessId = proc.Id;
                                            _electronJob = job; // dispose at full stop
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                   // A failed Electron launch is recorded as a frontend runtime
                                   // problem; the loop keeps processing events.
                                   AddRuntimeProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_FrontendLoopCrashed), "Electron failed to start: " + ex.Message));
                                }
                            }

                            // Electron projects keep _frontendUrl null, so snapshots and the
                            // checklist show no browser URL for them.
                            _frontendUrl = _isDesktopElectronProject ? null : started.Url;
                            lock (_lock)
                            {
                                // When frontend build errors are already present, the state stays
                                // Error and only the next step and the snapshot are refreshed; the
                                // break leaves the switch.
                                bool hasBuildErrors = _problems.Any(p =>
                                    p.Target == ProblemTarget.Frontend &&
                                    p.Kind == ProblemKind.BuildError);
                                if (hasBuildErrors)
                                {
                                    RecomputeNextStep();
                                    EnqueueSnapshot();
                                    break;
                                }
                            }

                            // Running state is TypeScript-authoritative. While it is unknown whether the
                            // current checker session has produced its first complete diagnostics snapshot,
                            // stay in the entered Starting state. Clean or non-empty tsc snapshots are decisive.
                            if (_hasReceivedTypeScriptDiagnosticsSnapshot)
                                SetFrontendRunning(_frontendUrl, restartCount);
                            else
                                SetFrontendStarting(
                                    string.Format(loc.T(LocalStringKey.AppRun_StartingDevServer), backendBaseUrl),
                                    restartCount);
                            break;

                        case FrontendHotReloadingEvent hr:
                            SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_HotReload), hr.Message));
                            break;

                        case FrontendRunningLogEvent log:
                            AppendFrontendLog(log.Message);
                            SetFrontendNote(log.Message);
                            break;

                        case FrontendTerminatedEvent term:
                        {
                            // Ending before the dev server reported started is a startup failure
                            // and leaves the frontend in Error. Later terminations follow the same
                            // cancel-or-unexpected rule as the backend.
                            if (!sawStarted)
                            {
                                var fail = term.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), term.ExitCode);
                                AddRuntimeProblem(ProblemTarget.Frontend, fail);
                                SetFrontendError(fail);
                                return;
                            }

                            if (ct.IsCancellationRequested)
                            {
                                SetFrontendStopped(loc.T(LocalStringKey.AppRun_TerminatedByCancellation));
                                return;
                            }

                            var why = term.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), term.ExitCode);
                            SetFrontendStopped(why);
                            AddRuntimeProblem(ProblemTarget.Frontend, why);
                            return;
                        }
                        case FrontendBuildClearedEvent fbc:
                            // Taken under the lock because the handler reads and changes _problems
                            // and the TypeScript list directly.
                            lock (_lock)
                            {
                                HandleFrontendBuildCleared(fbc.Message, restartCount);
                            }
                            break;
                    }

                    // Yield CPU to avoid busy-looping when the stream produces many small updates
                    await Task.Delay(40, ct);
                }

                // An event stream that ends with neither a started event nor a terminal event
                // counts as a runtime problem.
                if (!sawStarted)
                {
                    AddRuntimeProblem(ProblemTarget.Frontend, loc.T(LocalStringKey.AppRun_FrontendEndedWithoutStarting));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the event stream, including the 40 ms pause between events,
                // is a normal stop.
                SetFrontendStopped(loc.T(LocalStringKey.AppRun_Cancelled));
            }
            catch (Exception ex)
            {
                // Other exceptions become a runtime problem, so this task also completes normally.
                AddRuntimeProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_FrontendLoopCrashed), ex.Message));
            }
        }

        // ---------------------- Status updates ---------------------- //

        private void SetBackendStarting(string msg, int restarts)
        {
            // Each status setter replaces the record and queues a snapshot under _lock. Port and
            // Url are copied from _backendPort and _backendUrl as they are at this moment.
            lock (_lock)
            {
                _be = _be with
                {
                    State = SubsystemState.Starting, LastEvent = msg, RestartCount = restarts,
                    Port = _backendPort, Url = _backendUrl
                };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Running clears LastError, and the url argument replaces the stored Url.
        /// </summary>
        private void SetBackendRunning(string url, int restarts)
        {
            ILocalizer loc = CreateLocalizer();
            lock (_lock)
            {
                _be = _be with
                {
                    State = SubsystemState.Running, Url = url, LastEvent = loc.T(LocalStringKey.AppRun_StatusRunning),
                    RestartCount = restarts, Port = _backendPort, LastError = null
                };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// "Stopped" sets the Stopping state, not Off; ComputeOverall does not count Stopping as
        /// alive.
        /// </summary>
        private void SetBackendStopped(string msg)
        {
            lock (_lock)
            {
                _be = _be with { State = SubsystemState.Stopping, LastEvent = msg };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// The detail goes to LastError, while LastEvent gets a fixed localized status text.
        /// </summary>
        private void SetBackendError(string error)
        {
            ILocalizer loc = CreateLocalizer();
            lock (_lock)
            {
                _be = _be with { State = SubsystemState.Error, LastError = error, LastEvent = loc.T(LocalStringKey.AppRun_StatusError) };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Notes change only LastEvent, along with the refreshed port and URL, and never the state.
        /// </summary>
        private void SetBackendNote(string note)
        {
            lock (_lock)
            {
                _be = _be with { LastEvent = note, Port = _backendPort, Url = _backendUrl };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Unlike the backend version, the port and URL are left unchanged.
        /// </summary>
        private void SetFrontendStarting(string msg, int restarts)
        {
            lock (_lock)
            {
                _fe = _fe with { State = SubsystemState.Starting, LastEvent = msg, RestartCount = restarts };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Clears LastError; called from the started event, a clean TypeScript snapshot or a
        /// cleared build.
        /// </summary>
        private void SetFrontendRunning(string url, int restarts)
        {
            ILocalizer loc = CreateLocalizer();
            lock (_lock)
            {
                _fe = _fe with
                    { State = SubsystemState.Running, Url = url, LastEvent = loc.T(LocalStringKey.AppRun_StatusRunning), RestartCount = restarts, LastError = null };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Like the backend, the frontend goes to Stopping rather than Off.
        /// </summary>
        private void SetFrontendStopped(string msg)
        {
            lock (_lock)
            {
                _fe = _fe with { State = SubsystemState.Stopping, LastEvent = msg };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Overwrites the previous error text; with several errors the last one set is what is
        /// shown.
        /// </summary>
        private void SetFrontendError(string error)
        {
            ILocalizer loc = CreateLocalizer();
            lock (_lock)
            {
                _fe = _fe with { State = SubsystemState.Error, LastError = error, LastEvent = loc.T(LocalStringKey.AppRun_StatusError) };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Changes only LastEvent, so a log line does not move the frontend out of Error or
        /// Starting.
        /// </summary>
        private void SetFrontendNote(string note)
        {
            lock (_lock)
            {
                _fe = _fe with { LastEvent = note };
                EnqueueSnapshot();
            }
        }

        /// <summary>
        /// Each caller here holds _lock, because ToAggregateDto reads the shared fields. The queue
        /// is concurrent, so the stream reader dequeues without the lock.
        /// </summary>
        private void EnqueueSnapshot(string? note = null)
        {
            _updates.Enqueue(ToAggregateDto(note));
        }

        /// <summary>
        /// Removes the build, runtime, crash and setup problems of one target and recomputes the
        /// next step. It is called when the backend starts or its build clears.
        /// </summary>
        private void ClearProblemsFor(ProblemTarget target)
        {
            lock (_lock)
            {
                _problems.RemoveAll(p => p.Target == target && (p.Kind == ProblemKind.BuildError || p.Kind == ProblemKind.RuntimeError || p.Kind == ProblemKind.AppCrash || p.Kind == ProblemKind.SetupEnvironment));
                RecomputeNextStep();
            }
        }

        /// <summary>
        /// The duplicate check compares kind, target, message, file, line and code but not column,
        /// so two errors that differ only in column are stored once. The next step is recomputed
        /// even when nothing was added.
        /// </summary>
        private void AddProblem(ProblemDto p)
        {
            lock (_lock)
            {
                bool exists = _problems.Any(x =>
                    x.Kind == p.Kind &&
                    x.Target == p.Target &&
                    x.Message == p.Message &&
                    x.File == p.File &&
                    x.Line == p.Line &&
                    x.Code == p.Code);
                if (!exists) _problems.Add(p);
                RecomputeNextStep();
            }
        }

        // ---------- Problem helpers ---------- //

        private void AddBackendBuildProblem(BuildErrorEvent e)
        {
            var formatted = FormatDiag(e.FilePath, e.LineNumber, e.ColumnNumber, e.ErrorCode, e.Message);
            SetBackendError(formatted);
            AppendBackendLog($"error{(string.IsNullOrWhiteSpace(e.ErrorCode) ? "" : $" {e.ErrorCode}")}: {formatted}");
            AddProblem(new ProblemDto
            {
                Kind = ProblemKind.BuildError, Target = ProblemTarget.Backend, Message = e.Message,
                File = e.FilePath, Line = e.LineNumber, Column = e.ColumnNumber, Code = e.ErrorCode
            });
        }

        private void AddFrontendBuildProblem(FrontendBuildErrorEvent e)
        {
            // Unlike the backend version, nothing is written to the frontend log tail.
            SetFrontendError(FormatDiag(e.FilePath, e.LineNumber, e.ColumnNumber, e.ErrorCode, e.Message));
            AddProblem(new ProblemDto
            {
                Kind = ProblemKind.BuildError, Target = ProblemTarget.Frontend, Message = e.Message,
                File = e.FilePath, Line = e.LineNumber, Column = e.ColumnNumber, Code = e.ErrorCode
            });
        }

        /// <summary>
        /// Runs with _lock held by the caller. The Set* calls take the lock again, which a Monitor
        /// allows on the same thread. It first removes every problem matching the previous
        /// snapshot, so diagnostics that have disappeared are dropped.
        /// </summary>
        private void ReplaceFrontendTypeScriptProblems(IReadOnlyList<TypeScriptDiagnostic> diagnostics)
        {
            if (_lastFrontendTypeScriptProblems.Count > 0)
            {
                foreach (ProblemDto old in _lastFrontendTypeScriptProblems)
                {
                    _problems.RemoveAll(p => ProblemsMatch(p, old));
                }

                _lastFrontendTypeScriptProblems.Clear();
            }

            // Even an empty snapshot leaves the frontend in Error if Vite-reported build errors
            // remain.
            if (diagnostics.Count == 0)
            {
                // This is true only when no frontend build errors of any source
                // remain. Only then is a clean snapshot allowed to set Running.
                bool noFrontendBuildErrors = !_problems.Any(p =>
                    p.Target == ProblemTarget.Frontend &&
                    p.Kind == ProblemKind.BuildError);
                if (noFrontendBuildErrors)
                    SetFrontendRunning(_frontendUrl, _fe.RestartCount);
                RecomputeNextStep();
                EnqueueSnapshot();
                return;
            }

            // The first diagnostic becomes the frontend's error text. Each diagnostic is
            // remembered for the next snapshot even when AddProblem skipped it as a duplicate.
            TypeScriptDiagnostic first = diagnostics[0];
            SetFrontendError(FormatDiag(first.FilePath, first.LineNumber, first.ColumnNumber, first.Code,
                first.Message));
            foreach (TypeScriptDiagnostic e in diagnostics)
            {
                ProblemDto p = new()
                {
                    Kind = ProblemKind.BuildError,
                    Target = ProblemTarget.Frontend,
                    Message = e.Message,
                    File = e.FilePath,
                    Line = e.LineNumber,
                    Column = e.ColumnNumber,
                    Code = e.Code
                };
                AddProblem(p);
                _lastFrontendTypeScriptProblems.Add(p);
            }

            EnqueueSnapshot();
        }

        /// <summary>
        /// Replaces the Vite-reported build errors while keeping those from the latest TypeScript
        /// snapshot. Runs with _lock held by the caller.
        /// </summary>
        private void ReplaceFrontendBuildProblems(IReadOnlyList<FrontendBuildErrorEvent> errors)
        {
            RemoveNonTypeScriptFrontendBuildProblems();

            // An empty batch does not set Running. Only a clean TypeScript snapshot or a
            // build-cleared event do that.
            if (errors.Count == 0)
            {
                RecomputeNextStep();
                EnqueueSnapshot();
                return;
            }

            // The first error in the batch becomes the frontend's error text; every error is added
            // as a build problem.
            FrontendBuildErrorEvent first = errors[0];
            SetFrontendError(FormatDiag(first.FilePath, first.LineNumber, first.ColumnNumber, first.ErrorCode,
                first.Message));
            foreach (FrontendBuildErrorEvent e in errors)
            {
                AddProblem(new ProblemDto
                {
                    Kind = ProblemKind.BuildError,
                    Target = ProblemTarget.Frontend,
                    Message = e.Message,
                    File = e.FilePath,
                    Line = e.LineNumber,
                    Column = e.ColumnNumber,
                    Code = e.ErrorCode
                });
            }

            EnqueueSnapshot();
        }

        private void HandleFrontendBuildCleared(string message, int restartCount)
        {
            // Runs with _lock held by the caller. After the Vite errors are removed, only
            // TypeScript problems can still block Running.
            RemoveNonTypeScriptFrontendBuildProblems();

            bool noFrontendBuildErrors = !_problems.Any(p =>
                p.Target == ProblemTarget.Frontend &&
                p.Kind == ProblemKind.BuildError);
            RecomputeNextStep();

            // Vite can report a recoverable compile/error followed by an
            // apparently clean batch even though the authoritative TypeScript
            // checker still has unresolved diagnostics.  Preserve those checker
            // problems instead of turning the workbench green prematurely.
            if (noFrontendBuildErrors)
            {
                SetFrontendRunning(_frontendUrl, restartCount);
                SetFrontendNote(message);
            }
            else
                EnqueueSnapshot();
        }

        private void RemoveNonTypeScriptFrontendBuildProblems()
        {
            // Example: if tsc reported one error and Vite reported that same error plus another,
            // only the Vite-only error is removed, because the shared one matches an entry in the
            // TypeScript list.
            _problems.RemoveAll(p => p.Target == ProblemTarget.Frontend &&
                                       p.Kind == ProblemKind.BuildError &&
                                       !_lastFrontendTypeScriptProblems.Any(ts => ProblemsMatch(p, ts)));
        }

        private static bool ProblemsMatch(ProblemDto left, ProblemDto right)
        {
            // Unlike AddProblem's duplicate check, this also compares column.
            return left.Target == right.Target &&
                   left.Kind == right.Kind &&
                   left.Message == right.Message &&
                   left.File == right.File &&
                   left.Line == right.Line &&
                   left.Column == right.Column &&
                   left.Code == right.Code;
        }


        /// <summary>
        /// Sets the target's Error state first, then records a SetupEnvironment problem; the
        /// optional code picks a specific next step.
        /// </summary>
        private void AddSetupProblem(ProblemTarget target, string msg, string? code = null)
        {
            if (target == ProblemTarget.Backend) SetBackendError(msg);
            else SetFrontendError(msg);
            AddProblem(new ProblemDto
            {
                Kind = ProblemKind.SetupEnvironment, Target = target, Message = msg, Code = code
            });
        }

        /// <summary>
        /// Runtime problems carry no code, file or line, only the message.
        /// </summary>
        private void AddRuntimeProblem(ProblemTarget target, string msg)
        {
            if (target == ProblemTarget.Backend) SetBackendError(msg);
            else SetFrontendError(msg);
            AddProblem(new ProblemDto
                { Kind = ProblemKind.RuntimeError, Target = target, Message = msg });
        }

        // Compute NextStep by priority: SetupEnvironment > BuildError > RuntimeError > AppCrash
        private void RecomputeNextStep()
        {
            // Only the first problem of each kind, in list order, is examined. A first setup
            // problem without one of the two known codes yields no setup step, and the search
            // continues with build errors.
            ILocalizer loc = CreateLocalizer();
            _nextStep = null;

            var setup = _problems.FirstOrDefault(
                p => p.Kind == ProblemKind.SetupEnvironment);
            if (setup is not null)
            {
                if (string.Equals(setup.Code, SetupCodeDevCert, StringComparison.OrdinalIgnoreCase))
                {
                    _nextStep = new NextStepDto
                    {
                        Label = loc.T(LocalStringKey.AppRun_NextStepTrustDevCertLabel), Description = loc.T(LocalStringKey.AppRun_NextStepTrustDevCertDescription), Action = "trust-cert"
                    };
                    return;
                }

                if (string.Equals(setup.Code, SetupCodeNpmInstall, StringComparison.OrdinalIgnoreCase))
                {
                    _nextStep = new NextStepDto
                    {
                        Label = loc.T(LocalStringKey.AppRun_NextStepInstallDependenciesLabel), Description = loc.T(LocalStringKey.AppRun_NextStepInstallDependenciesDescription), Action = "run-command",
                        Args = new Dictionary<string, string> { ["cmd"] = "npm install" }
                    };
                    return;
                }
            }

            var build = _problems.FirstOrDefault(p => p.Kind == ProblemKind.BuildError);
            if (build is not null)
            {
                _nextStep = new NextStepDto
                {
                    Label = loc.T(LocalStringKey.AppRun_NextStepViewResolveErrorsLabel), Description = loc.T(LocalStringKey.AppRun_NextStepViewCurrentErrorsDescription), Action = "open-errors",
                    Args = new Dictionary<string, string>()
                };
                return;
            }

            var runtime = _problems.FirstOrDefault(p =>
                p.Kind == ProblemKind.RuntimeError || p.Kind == ProblemKind.AppCrash);
            if (runtime is not null)
            {
                _nextStep = new NextStepDto
                {
                    Label = loc.T(LocalStringKey.AppRun_NextStepRetryLabel), Description = loc.T(LocalStringKey.AppRun_NextStepRetryDescription), Action = "retry"
                };
                return;
            }
            // No problems: leave NextStep null
        }

        // ---------------------- Aggregation ---------------------- //

        private static AppRunStatusDto CreateOffStatusDto()
        {
            // Built without reading any run state, so it needs no lock.
            return new AppRunStatusDto
            {
                Overall = AppOverallState.Off,
                IsOn = false,
                TimestampUtc = DateTime.UtcNow,
                Backend = new SubsystemSummaryDto { State = SubsystemState.Off },
                Frontend = new SubsystemSummaryDto { State = SubsystemState.Off }
            };
        }

        private AppRunStatusDto ToAggregateDto(string? note = null)
        {
            ILocalizer loc = CreateLocalizer();
            // A run marked for automatic switch-off reports Stopping, an unacknowledged terminal
            // failure reports Error, and everything else goes through ComputeOverall.
            AppOverallState overall = _isOn && _stopAfterStartupFailure
                ? AppOverallState.Stopping
                : !_isOn && _hasTerminalStartupFailure
                    ? AppOverallState.Error
                    : ComputeOverall(_isOn, _be, _fe, _problems);

            var checklist = new List<string>();
            // The backend appears in the checklist only when it is Running with a known port; the
            // frontend only when it is Running and has a browser URL.
            if (_be.State == SubsystemState.Running)
            {
                if ((_be.Port ?? 0) > 0) checklist.Add(string.Format(loc.T(LocalStringKey.AppRun_ChecklistBackendRunning), _be.Port));
            }

            if (_fe.State == SubsystemState.Running && !string.IsNullOrWhiteSpace(_frontendUrl))
                checklist.Add(string.Format(loc.T(LocalStringKey.AppRun_ChecklistFrontendRunning), _frontendUrl));

            // At most one checklist line is added per target, however many build errors it has.
            ProblemDto? feErr = _problems.FirstOrDefault(p =>
                p.Kind == ProblemKind.BuildError && p.Target == ProblemTarget.Frontend);
            ProblemDto? beErr = _problems.FirstOrDefault(p =>
                p.Kind == ProblemKind.BuildError && p.Target == ProblemTarget.Backend);

            if (feErr is not null) checklist.Add(loc.T(LocalStringKey.AppRun_ChecklistBuildErrorsFrontend));
            if (beErr is not null) checklist.Add(loc.T(LocalStringKey.AppRun_ChecklistBuildErrorsBackend));

            // ToList copies each list, so later changes do not alter a snapshot already queued. A
            // note, when given, replaces LastEvent on both subsystems.
            return new AppRunStatusDto
            {
                Overall = overall,
                IsOn = _isOn,
                TimestampUtc = DateTime.UtcNow,
                BackendUrl = _backendUrl,
                FrontendUrl = _frontendUrl,
                BackendPort = _be.Port ?? 0,
                Backend = new SubsystemSummaryDto
                    { State = _be.State, RestartCount = _be.RestartCount, LastEvent = note ?? _be.LastEvent },
                Frontend = new SubsystemSummaryDto
                    { State = _fe.State, RestartCount = _fe.RestartCount, LastEvent = note ?? _fe.LastEvent },
                Problems = _problems.ToList(),
                BackendLogTail = _backendLogTail.ToList(),
                FrontendLogTail = _frontendLogTail.ToList(),
                Checklist = checklist,
                NextStep = _nextStep
            };
        }

        /// <summary>
        /// Example: on, no problems, backend Running and frontend Starting gives Partial; both
        /// Running gives Running. When off, Starting or Running on either side gives Stopping,
        /// otherwise Off.
        /// </summary>
        private static AppOverallState ComputeOverall(
            bool isOn,
            SubsystemStatus be,
            SubsystemStatus fe,
            List<ProblemDto> problems)
        {
            if (!isOn)
            {
                bool alive = be.State is SubsystemState.Starting or SubsystemState.Running
                             || fe.State is SubsystemState.Starting or SubsystemState.Running;
                return alive ? AppOverallState.Stopping : AppOverallState.Off;
            }

            if (problems.Count > 0) return AppOverallState.Error;

            var backendUp = be.State == SubsystemState.Running;
            var frontendUp = fe.State == SubsystemState.Running;

            if (backendUp && frontendUp) return AppOverallState.Running;
            if (backendUp ^ frontendUp) return AppOverallState.Partial;

            return AppOverallState.Starting;
        }

        /// <summary>
        /// Returns a reasonable default for the backend base URL. Prefer the configured port.
        /// </summary>
        private string ResolveBackendBaseUrl(int port)
        {
            string? configuredUrl;
            lock (_lock)
            {
                configuredUrl = _backendUrl;
            }

            return NormalizeBackendBaseUrl(configuredUrl, port);
        }

        private void AppendBackendLog(string message)
        {
            lock (_lock)
            {
                PushLogLine(_backendLogTail, message);
            }
        }

        private void AppendFrontendLog(string message)
        {
            lock (_lock)
            {
                PushLogLine(_frontendLogTail, message);
            }
        }

        private static void PushLogLine(List<string> buffer, string message)
        {
            // Blank lines are dropped. Example: with 200 lines stored, adding one makes 201 and
            // removes the single oldest line, leaving 200.
            if (string.IsNullOrWhiteSpace(message))
                return;

            buffer.Add(message);
            if (buffer.Count <= LogTailLimit)
                return;

            var removeCount = buffer.Count - LogTailLimit;
            buffer.RemoveRange(0, removeCount);
        }

        /// <summary>
        /// Frontend waits for the backend's exact base URL after reading the port.
        /// Port handoff is immediate; URL handoff provides the missing proof that its
        /// listener is ready. The fallback exists only to prevent deadlock if a
        /// backend exits/cancels before ApplicationStartedEvent is handled.
        /// </summary>
        private async Task<string> WaitForBackendBaseUrlAsync(int port, CancellationToken ct)
        {
            Task<string>? baseTask;
            lock (_lock)
            {
                baseTask = _backendBaseUrlTcs?.Task;
            }

            // A null source means the run was already cleared by TurnOffAsync or
            // FinalizeCompletedRunAsync, so the port-based URL is used.
            if (baseTask is null)
                return ResolveBackendBaseUrl(port);

            if (baseTask.IsCompleted)
            {
                var baseUrl = await baseTask.ConfigureAwait(false);
                return baseUrl ?? ResolveBackendBaseUrl(port);
            }

            // Linked to the run token, so the timer stops when the URL wins and also when the run
            // is cancelled.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(45), timeoutCts.Token);
            var winner = await Task.WhenAny(baseTask, timeoutTask).ConfigureAwait(false);
            if (winner == baseTask)
            {
                timeoutCts.Cancel();
                var baseUrl = await baseTask.ConfigureAwait(false);
                return baseUrl ?? ResolveBackendBaseUrl(port);
            }

            // If the timer ended because the run was cancelled, that cancellation is rethrown;
            // only a real 45-second timeout falls back to the port-based URL.
            ct.ThrowIfCancellationRequested();
            return ResolveBackendBaseUrl(port);
        }

        /// <summary>
        /// Completes the port source once and ignores later values. The catch covers a race between
        /// the completion check and SetResult.
        /// </summary>
        private void TrySetPort(int value)
        {
            if (_backendPortTcs is null) return;
            if (!_backendPortTcs.Task.IsCompleted)
            {
                try
                {
                    _backendPortTcs.SetResult(value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads the field once into a local, so a concurrent clear by TurnOffAsync cannot turn it
        /// null between the check and SetResult.
        /// </summary>
        private void TrySetBackendBaseUrl(string url, int port)
        {
            TaskCompletionSource<string>? tcs = _backendBaseUrlTcs;
            if (tcs is null || tcs.Task.IsCompleted)
                return;

            string resolvedUrl = NormalizeBackendBaseUrl(url, port);
            try
            {
                tcs.SetResult(resolvedUrl);
            }
            catch
            {
                // no-op if this method races a cancellation/TurnOffAsync transition.
            }
        }

        private static string NormalizeBackendBaseUrl(string? url, int port)
        {
            var trimmed = string.IsNullOrWhiteSpace(url)
                ? string.Empty
                : url.TrimEnd('/');
            if (!string.IsNullOrEmpty(trimmed))
                return trimmed;

            var resolvedPort = port > 0 ? port : 0;
            return $"https://localhost:{resolvedPort}";
        }

        // ---------------------- Reflection & formatting utilities ---------------------- //

        private static string DescribeEvent(object ev)
        {
            // Returns the first non-blank public string property found in this order, for example
            // Details before Message. It falls back to ToString and then to the type name.
            string[] candidates = { "Details", "Message", "ErrorText", "Reason", "Text", "Description" };
            Type t = ev.GetType();
            foreach (var c in candidates)
            {
                System.Reflection.PropertyInfo? p = t.GetProperty(c);
                if (p != null && p.PropertyType == typeof(string))
                {
                    var s = (string?)p.GetValue(ev);
                    if (!string.IsNullOrWhiteSpace(s)) return s!;
                }
            }

            return ev.ToString() ?? t.Name;
        }

        private static string FormatDiag(string? file, int? line, int? col, string? code, string message)
        {
            var head = (file ?? "").Trim();
            if (!string.IsNullOrEmpty(head) && line is > 0)
            {
                head += $"({line}";
                if (col is > 0) head += $",{col}";
                head += ")";
            }

            var codePart = string.IsNullOrWhiteSpace(code) ? "" : $" {code}";
            return $"{head}{(string.IsNullOrWhiteSpace(head) ? "" : ": ")}{message}{codePart}";
        }

        private static bool DeepEqual(AppRunStatusDto? a, AppRunStatusDto? b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;

            // Problems are compared in order and without column, matching AddProblem's notion of a
            // duplicate.
            bool problemsEq = a.Problems.Count == b.Problems.Count &&
                              a.Problems.Zip(b.Problems).All(p =>
                                  p.First.Kind == p.Second.Kind && p.First.Target == p.Second.Target &&
                                  p.First.Message == p.Second.Message && p.First.File == p.Second.File &&
                                  p.First.Line == p.Second.Line && p.First.Code == p.Second.Code);

            bool chkEq = a.Checklist.SequenceEqual(b.Checklist);
            bool beTailEq = a.BackendLogTail.SequenceEqual(b.BackendLogTail);
            bool feTailEq = a.FrontendLogTail.SequenceEqual(b.FrontendLogTail);
            bool nextEq = (a.NextStep is null && b.NextStep is null) ||
                          (a.NextStep is not null && b.NextStep is not null &&
                           a.NextStep.Label == b.NextStep.Label && a.NextStep.Action == b.NextStep.Action);

            // Timestamps and LastEvent texts are left out, so two snapshots that differ only in
            // those count as equal.
            return (a.Overall == b.Overall &&
                    a.IsOn == b.IsOn &&
                    (a.BackendUrl == b.BackendUrl) &&
                    (a.FrontendUrl == b.FrontendUrl) &&
                    a.BackendPort == b.BackendPort &&
                    a.Backend.State == b.Backend.State &&
                    a.Frontend.State == b.Frontend.State &&
                    a.Backend.RestartCount == b.Backend.RestartCount &&
                    a.Frontend.RestartCount == b.Frontend.RestartCount) &&
                   beTailEq && feTailEq && problemsEq && chkEq && nextEq;
        }

        private static bool IsProcessAlive(int pid)
        {
            try
            {
                // Process.GetProcessById throws when no process has that id, and any exception
                // here counts as not alive.
                using var p = Process.GetProcessById(pid);
                return !p.HasExited;
            }
            catch
            {
                return false;
            }
        }
    }
}
