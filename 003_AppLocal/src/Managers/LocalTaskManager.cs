/*
 * Sets up and finishes coding work on a planned task by combining cloud calls for tasks, projects,
 * users and threads with local git, file-tree, build and workspace steps. WorkTaskAsync loads the
 * task and project, builds a physical file tree and an architecture file tree from one directory
 * scan, and finds or creates a coding thread. It then checks out the task branch and overlays
 * configuration, and only after those local steps succeed does it mark new work in progress in the
 * cloud. CompleteTask stops app runs and reads the diff, then either builds and completes a
 * config-only task, or saves, syncs with main, builds, saves again and asks the cloud to merge.
 * The shared _global layout is built once per instance, and each WorkTaskAsync call rewrites its
 * RootDir and may add a Local service to it.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.BuildRun;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.Chat;
using Contracts.Dto.Chat.Runner;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;
using System.Text.Json;
using App.Local.Utilities.I18n;

namespace App.Local.Managers;

/// <summary>
/// Most public methods first create a localizer, and their user-facing messages come from
/// LocalStringKey entries through it. Failures are reported through Success = false in the returned
/// DTO, and several of them also carry the file trees or the git operation result for the client.
/// </summary>
public class LocalTaskManager : IManagerService
{
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalUserContextService _localUserContextService;
    private readonly SourceControlEngine _sourceControlEngine;
    private readonly DirectoryEngine _directoryEngine;
    private readonly ArchitectureEngine _architectureEngine;
    private readonly LocalGitRepositoryAccessor _gitAccessor;
    private readonly RoslynAccessor _roslyn;
    private readonly ConfigEngine _configEngine;
    /// <summary>
    /// Solution layout relative to a project root. It is shared by all calls on this instance;
    /// WorkTaskAsync sets RootDir on each call, and the architecture model and the Roslyn solution
    /// path are resolved against it.
    /// </summary>
    private readonly GlobalSystemContext _global;
    private readonly DotnetProcessAccessor _dotnetCliAccessor;
    private readonly NodeProcessAccessor _nodeProcessAccessor;
    private readonly AppRunManager _appRunManager;
    private readonly LocalizerFactory _localizerFactory;

    public LocalTaskManager(
        CloudServiceAccessor cloudServiceAccessor,
        SourceControlEngine sourceControlEngine,
        LocalUserContextService localUserContextService,
        DirectoryEngine directoryEngine,
        ArchitectureEngine architectureEngine,
        LocalGitRepositoryAccessor gitAccessor,
        RoslynAccessor roslyn,
        ConfigEngine configEngine,
        DotnetProcessAccessor dotnetCliAccessor,
        NodeProcessAccessor nodeProcessAccessor,
        AppRunManager appRunManager,
        LocalizerFactory localizerFactory)
    {
        _cloudServiceAccessor = cloudServiceAccessor;
        _sourceControlEngine = sourceControlEngine;
        _localUserContextService = localUserContextService;
        _directoryEngine = directoryEngine;
        _architectureEngine = architectureEngine;
        _gitAccessor = gitAccessor;
        _roslyn = roslyn;
        _configEngine = configEngine;
        _dotnetCliAccessor = dotnetCliAccessor;
        _nodeProcessAccessor = nodeProcessAccessor;
        _appRunManager = appRunManager;
        _localizerFactory = localizerFactory;

        // Every path here is relative and passed through PathUtility.CombineAndNormalize. The root
        // directory is assigned later in WorkTaskAsync, before any tree or solution path is
        // resolved against it.
        _global = new GlobalSystemContext("")
        {
            SolutionRelative = PathUtility.CombineAndNormalize("Services", "Services.sln"),
            ContractsDomainProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Contracts.Domain.csproj"),
            ContractsDtoProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto", "Contracts.Dto.csproj"),
            EnumsDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Enums"),
            DtosDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto"),
            LogicDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Logic"),
            DatabaseDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Database"),
            ReactRootRelative = "react-app",
            TsOutputRelative = PathUtility.CombineAndNormalize("react-app", "src", "api"),
            ReactViewsRelative = PathUtility.CombineAndNormalize("react-app", "src", "views"),
            ReactStoresRelative = PathUtility.CombineAndNormalize("react-app", "src", "stores"),
            ReactComponentsRelative = PathUtility.CombineAndNormalize("react-app", "src", "components"),
        };

        // Only the Api service is registered here with its layer folders. The Local service is
        // added per project root by AddOptionalLocalProjectIfExists, and only when its csproj file
        // exists on disk.
        _global.Services.Add(new ServiceContext(
            "Api",
            PathUtility.CombineAndNormalize("Services", "App.Api", "App.Api.csproj"))
        {
            ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Managers"),
            EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Engines"),
            AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Accessors"),
            UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Utilities"),
        });
    }

    /// <summary>
    /// Prepares the local machine to work on a task. It validates the request, loads the task and
    /// project, builds both file trees, and makes sure a thread is attached to the task. It then
    /// checks the repository settings and the assignee, opens the branch, overlays config, rebuilds
    /// the trees, and for new work records the branch in the cloud. Each early exit returns Success
    /// = false, and most of them still include the trees so the client can render the project.
    /// </summary>
    [RequireAuthenticated]
    public async Task<WorkTaskWithFileTreesResultDto> WorkTaskAsync(TaskRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();

        // A null request or an empty ProjectId or TaskId is rejected before any cloud call. It
        // uses the same not-found-or-completed message as a missing task.
        if (request == null || request.ProjectId == Guid.Empty || request.TaskId == Guid.Empty)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }

        // A null reply is the only "not found" signal checked here. The request DTO is passed
        // through unchanged as the lookup key.
        var plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
            "TaskManager",
            "GetTask",
            request);

        if (plannedTask == null)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }

        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
            "ProjectManager",
            "GetProjectFull",
            new ProjectIdDto { ProjectId = request.ProjectId });

        // RootDir must be set before AddOptionalLocalProjectIfExists, because that method builds
        // its csproj path from global.RootDir.
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
        _global.RootDir = projectRoot;

        AddOptionalLocalProjectIfExists(_global);

        // First build the directory tree once, so both views can share it
        var fullDirectory = _directoryEngine.ParseDirectory(projectRoot, projectRoot);
        // One changed-file map is computed and applied to both trees, so both views flag the same
        // files as changed.
        var changedFileMap = _gitAccessor.GetChangedFileMap(projectRoot);

        // Physical file tree (actual filesystem view with change indicators)
        var physicalFileTree = _architectureEngine.MarkChangeFiles(
            _architectureEngine.GetDtoFromDirectory(fullDirectory),
            changedFileMap);

        // Architecture model file tree (project structure view categorized by project boundaries)
        var architectureModel = _architectureEngine.GetArchitectureModelFromDirectory(
            fullDirectory,
            _global);

        // The architecture tree is derived from the same directory scan, grouped by the service
        // and contract boundaries in _global.
        var architectureFileTree = _architectureEngine.MarkChangeFiles(
            _architectureEngine.GetProjectFileTreeFromArchitectureModel(architectureModel, projectRoot),
            changedFileMap);

        // Picks the most recently updated implementation thread. For example, with threads updated
        // at 10:00 and 11:00 the 11:00 one wins. With no threads the result is Guid.Empty, which
        // triggers thread creation below.
        var threadId = plannedTask.ImplementationThreads
                           .OrderByDescending(a => a.LastUpdated)
                           .FirstOrDefault()?.ThreadId
                       ?? Guid.Empty;

        // Returned to the caller so the client can tell whether the thread was just created or
        // resumed.
        var newThread = threadId == Guid.Empty;

        if (newThread)
        {
            // Creates a coding-agent thread bound to this project and task. The cloud returns the
            // new thread id as a string, which is parsed below.
            var createdThread = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateThreadResponseDto>(
                "ThreadRunnerManager",
                "CreateThread",
                new CreateThreadRequestDto
                {
                    ProjectId = request.ProjectId,
                    AgentType = AgentType.CodingAgent,
                    TaskId = request.TaskId
                });

            // A null reply counts as failure. The cloud's own message is shown when it is
            // non-blank; otherwise the generic could-not-start message is used.
            if (createdThread?.Success != true)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(createdThread?.Message) ? t.T(LocalStringKey.Task_CodingSessionCouldNotBeStarted) : createdThread.Message,
                    Task = plannedTask,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }

            // The id must both parse as a GUID and be non-empty; a parse failure leaves threadId
            // as Guid.Empty. Either case aborts before the thread is linked to the task.
            if (!Guid.TryParse(createdThread.ThreadId, out threadId) || threadId == Guid.Empty)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Task_CodingSessionCouldNotBeStarted),
                    Task = plannedTask,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }

            // Links the newly created thread to the task, so later calls find it in
            // ImplementationThreads and resume it instead of creating another one.
            var createdAssignmentResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "TaskManager",
                "AddThreadToTask",
                new AddThreadToTaskRequestDto
                {
                    ProjectId = request.ProjectId,
                    ThreadId = threadId,
                    TaskId = request.TaskId
                });

            if (createdAssignmentResult?.Success != true)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(createdAssignmentResult?.Message) ? t.T(LocalStringKey.Task_CodingSessionCouldNotBeStarted) : createdAssignmentResult.Message,
                    Task = plannedTask,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }
        }

        // The user record supplies the username that the branch operations below use for the
        // remote.
        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
            "UserManager",
            "GetUserByIdAsync",
            new UserIdDto { UserId = _localUserContextService.UserId.ToString() });

        // Both the repository name and the owner must be non-blank. This response carries only the
        // trees, not the task.
        if (string.IsNullOrWhiteSpace(project.GiteaRepoName) || string.IsNullOrWhiteSpace(project.GiteaRepoOwner))
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_ProjectRepoNotConfigured),
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // Authorization: implementation/resume requires assigned user.
        // Planning-only tasks may be resumed without assignee check.
        if (plannedTask.CanResumeOrImplement && plannedTask.AssignedToUserId.HasValue && _localUserContextService.UserId.HasValue)
        {
            // This check runs only when the task allows resume or implement and both user ids are
            // known. If either id is null, no assignee comparison is made.
            if (plannedTask.AssignedToUserId.Value != _localUserContextService.UserId.Value)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Task_AssignedToAnotherUser),
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }
        }

        // For new work, choose branch name without mutating cloud DB yet (DB write occurs only after local success)
        var isNewBranch = string.IsNullOrWhiteSpace(plannedTask.BranchName);
        // A new branch name is the task name passed through ToSafeName with a limit of 50,
        // followed directly by a 14-digit UTC timestamp and no separator. Two starts of the same
        // task a second apart therefore get different names. A resumed task reuses its stored
        // BranchName.
        var targetBranchName = isNewBranch
            ? $"{NameNormalizer.ToSafeName(plannedTask.Name, 50)}{DateTime.UtcNow:yyyyMMddHHmmss}"
            : plannedTask.BranchName!;

        // Step 1: open/checkout local branch first (no DB mutation yet for new work)
        var open = await _sourceControlEngine.OpenTaskBranchForWorkAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            targetBranchName,
            user.GiteaUsername,
            $"task:{plannedTask.Id}:{(isNewBranch ? "start" : "resume")}",
            request.ProjectId,
            threadId,
            isNewBranch ? "Work Task (start)" : "Work Task (resume)",
            remoteName: "origin");

        // When the branch cannot be opened, the response asks the client to refresh the thread. It
        // includes the git result so the client can show the cause, such as uncommitted changes.
        if (!open.Success)
        {
            var hasPendingToolCall = false;
            // A thread snapshot is read only when the failure is due to uncommitted changes. This
            // lets the client tell whether the agent is in the middle of a tool call that has no
            // response yet.
            if (open.Kind == LocalGitOperationResultKind.UncommittedChangesPresent && threadId != Guid.Empty)
            {
                try
                {
                    var threadSnapshot = await _cloudServiceAccessor.InvokeCloudMethodAsync<ThreadSnapshotDto>(
                        "ThreadRunnerManager",
                        "GetThreadSnapshot",
                        new GetThreadSnapshotRequestDto { ThreadId = threadId.ToString() });

                    // A null Messages list is treated as empty, which yields false.
                    hasPendingToolCall = (threadSnapshot?.Messages ?? new List<object>())
                        .Any(m => IsPendingToolCallMessage(m));
                }
                catch
                {
                    // Best effort only; do not block local task switch on snapshot failures.
                }
            }

            // A new GUID is used for RefreshThreadToken on every failure, so each response carries
            // a distinct token even when the task and thread are the same.
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = open.UserMessage,
                Task = plannedTask,
                ThreadId = threadId,
                NewThread = newThread,
                ShouldRefreshThread = true,
                HasPendingToolCall = hasPendingToolCall,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = open,
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // Step 2: overlay new/resume config diffs
        try
        {
            // Project config values and then the task's config diffs are applied to the
            // checked-out working tree. The branch is already switched at this point.
            _configEngine.ApplyProjectAndTaskConfigOverlay(
                projectRoot,
                project.ConfigValues,
                plannedTask.ConfigDiffs);
        }
        catch (IOException ex) when (IsDirectoryInUse(ex))
        {
            // Only IOExceptions whose message matches IsDirectoryInUse are turned into an
            // IsDirectoryInUse reply. Any other exception from the overlay propagates to the
            // caller.
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                IsDirectoryInUse = true,
                Message = ex.Message,
                Task = plannedTask,
                ThreadId = threadId,
                NewThread = newThread,
                GitOperation = open,
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // The trees are built again now that the task branch is checked out and overlaid.
        fullDirectory = _directoryEngine.ParseDirectory(projectRoot, projectRoot);
        // Trees are rebuilt from a fresh scan and a fresh changed-file map, so the returned views
        // show the task branch plus the overlaid config rather than the earlier state.
        changedFileMap = _gitAccessor.GetChangedFileMap(projectRoot);
        physicalFileTree = _architectureEngine.MarkChangeFiles(_architectureEngine.GetDtoFromDirectory(fullDirectory), changedFileMap);
        architectureFileTree = _architectureEngine.MarkChangeFiles(_architectureEngine.GetProjectFileTreeFromArchitectureModel(
            _architectureEngine.GetArchitectureModelFromDirectory(fullDirectory, _global), projectRoot), changedFileMap);

        // Step 3: only after local success, persist cloud state for NEW work
        if (isNewBranch)
        {
            // Only a new branch is recorded in the cloud. A resumed task already has its
            // BranchName, so it skips this write.
            var inProgressRequest = new MarkTaskInProgressRequestDto
            {
                BranchName = targetBranchName,
                ProjectId = request.ProjectId,
                TaskId = request.TaskId
            };

            var inProgressResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "TaskManager",
                "MarkTaskInProgress",
                inProgressRequest);

            // If this fails, the local branch stays checked out. The reply carries only the trees
            // and the cloud's message, or an empty string when there is none.
            if (inProgressResult?.Success != true)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = inProgressResult?.Message ?? string.Empty,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }
        }

        // The planning thread is cleared once task work is set up. The result of this call is not
        // checked.
        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
            "ProjectManager",
            "ClearActiveTaskPlanningThreadAsync",
            new ProjectIdDto { ProjectId = request.ProjectId });

        // Resolves the solution path against the RootDir set earlier in this call, so the Roslyn
        // workspace points at the current project.
        await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());

        // HasPendingToolCall is reported only on the open-failure path; on success it is always
        // false.
        return new WorkTaskWithFileTreesResultDto
        {
            Success = true,
            Message = t.T(LocalStringKey.Task_TaskBranchCheckedOutSuccessfully),
            Task = plannedTask,
            ThreadId = threadId,
            NewThread = newThread,
            HasPendingToolCall = false,
            GitOperation = open,
            PhysicalFileTree = physicalFileTree,
            ArchitectureModelFileTree = architectureFileTree
        };
    }

    /// <summary>
    /// Does a case-insensitive substring match on the exception message. For example, "The process
    /// cannot access the file because it is being used by another process" lowercases to a string
    /// containing "used by another process", which returns true. A null message becomes empty and
    /// returns false.
    /// </summary>
    private static bool IsDirectoryInUse(IOException ex)
    {
        var message = (ex.Message ?? string.Empty).ToLowerInvariant();
        return message.Contains("used by another process")
               || message.Contains("could not rmdir")
               || message.Contains("index.lock")
               || message.Contains("lockedfileexception")
               || message.Contains("git_directory_in_use")
               || message.Contains("access is denied")
               || message.Contains("permission denied");
    }

    /// <summary>
    /// Returns true for a tool-call message that has no response yet. A typed ToolCallMessageDto is
    /// pending when its Response is blank. A JsonElement object is pending when its Type equals
    /// "ToolCallMessageDto" and its Response is missing, null or a blank string. So
    /// {"Type":"ToolCallMessageDto","Response":""} is pending, and a Response of "done" or a
    /// numeric Response is not. Any exception, such as GetString on a non-string Type, is swallowed
    /// and gives false.
    /// </summary>
    private static bool IsPendingToolCallMessage(object message)
    {
        try
        {
            if (message is ToolCallMessageDto typed)
            {
                return string.IsNullOrWhiteSpace(typed.Response);
            }

            // Handle transport-deserialized object[] entries.
            if (message is JsonElement element && element.ValueKind == JsonValueKind.Object)
            {
                if (!element.TryGetProperty("Type", out var typeProp))
                {
                    return false;
                }

                if (!string.Equals(typeProp.GetString(), nameof(ToolCallMessageDto), StringComparison.Ordinal))
                {
                    return false;
                }

                if (!element.TryGetProperty("Response", out var responseProp))
                {
                    return true;
                }

                if (responseProp.ValueKind is JsonValueKind.Null)
                {
                    return true;
                }

                if (responseProp.ValueKind is JsonValueKind.String)
                {
                    return string.IsNullOrWhiteSpace(responseProp.GetString());
                }

                return false;
            }
        }
        catch
        {
            // Best effort only.
        }

        return false;
    }

    /// <summary>
    /// Entries are joined with "\n", so each empty string becomes a blank line between paragraphs.
    /// The text tells the agent to answer only through a StoreTaskCompletionReport tool call.
    /// </summary>
    private static string BuildTaskCompletionReviewSystemMessage()
    {
        var lines = new[]
        {
            "You are in task completion review.",
            "",
            "The user has initiated the same completion flow as clicking ‘Review & Complete’.",
            "Do not attempt to finalize completion yourself.",
            "",
            "Draft a short Task Completion Report in markdown/plain text. This report is your chance to document information from this task session that should be preserved, and communicated to both the user who is building the app, and the Project Assistant who is planning and tasking out the app.",
            "Communicate what changed in the task, how it was implemented, if there's any recommendations, any bugs found, and information to communicate back, that belongs in this report.",
            "",
            "If there were any deviations from the original task that was planned, include that in the report.",
            "If there were no meaningful deviations, say so.",
            "",
            "Keep it concise and concrete, but include all of the meaningful changes. Prefer bullet points.",
            "Often, it can be useful to include a section that describes what changed for the user of the app (externally visible), and, how that change was implemented.",
            "IMPORTANT: do not send a normal chat message.",
            "If you need to refresh yourself on any changes made by looking at the diffs, use the tool calls to do so.",
            "Then, your entire response must be a single tool call to `StoreTaskCompletionReport`.",
            "",
            "Call the tool `StoreTaskCompletionReport` with a single argument `CompletionReportMarkdown` containing ONLY the report markdown."
        };

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Starts the completion review by appending the review prompt as a system message to the given
    /// thread. A blank ThreadId fails before any cloud call, and a null reply gives Success = false
    /// with an empty message.
    /// </summary>
    [RequireAuthenticated]
    public async Task<OperationResultDto> BeginTaskCompletionReview(BeginTaskCompletionReviewRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        if (string.IsNullOrWhiteSpace(request.ThreadId))
        {
            // This validation message is a fixed string and does not go through the localizer.
            return new OperationResultDto { Success = false, Message = "ThreadId is required." };
        }

        var response = await _cloudServiceAccessor.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto>(
            "ThreadRunnerManager",
            "AppendSystemMessage",
            new AddSystemMessageToThreadRequestDto
            {
                ThreadId = request.ThreadId,
                Content = BuildTaskCompletionReviewSystemMessage()
            });

        return new OperationResultDto { Success = response?.Success ?? false, Message = response?.ErrorMessage ?? string.Empty };
    }

    /// <summary>
    /// Finishes a task. It checks that the task exists, has a branch and is assigned to the local
    /// user, stops running apps, and then classifies the diff. Code changes go through save, sync
    /// with main, frontend and backend builds, a second save, and a cloud completion that requests
    /// a merge. Config-only changes skip the git steps and ask the cloud to complete without a
    /// merge.
    /// </summary>
    [RequireAuthenticated]
    public async Task<TaskCompletionResultDto> CompleteTask(TaskRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        // Passes CancellationToken.None to the build steps, so they cannot be cancelled from this
        // method.
        var ct = CancellationToken.None;

        var task = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
            "TaskManager",
            "GetTask",
            request);

        if (task == null)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }

        if (string.IsNullOrWhiteSpace(task.BranchName))
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskBranchNotSetCannotComplete)
            };
        }

        // This is a lifted nullable comparison. Differing ids, or one id null and the other not,
        // both fail. Two null ids count as equal and pass.
        if (_localUserContextService.UserId != task.AssignedToUserId)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_UserNotAssignedCannotComplete)
            };
        }

        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
            "ProjectManager",
            "GetProjectFull",
            new ProjectIdDto { ProjectId = request.ProjectId });

        var projectPath = ProjectPathHelper.GetProjectRoot(project.Name);

        // Minimal local stop: stop all app runs before completing/switching tasks.
        await _appRunManager.TurnOffAsync();

        // Files that IsReadOnlyFile accepts are ignored when deciding whether code changed. A diff
        // touching only Services/App.Api/appsettings.json gives hasCodeDiffs = false. A null
        // ConfigDiffs makes the comparison false rather than throwing.
        var diff = _gitAccessor.GetDiff(projectPath);
        var hasCodeDiffs = diff.FileDiffs.Any(d => !IsReadOnlyFile(d.RelativePath));
        var hasConfigChanges = task.ConfigDiffs?.Count > 0;

        BuildResultDto? backendBuild = null;
        BuildResultDto? frontendBuild = null;

        // With neither code nor config changes, nothing is built or saved, and the task stays
        // open.
        if (!hasCodeDiffs && !hasConfigChanges)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_NoMeaningfulChangesToComplete),
                CommitSha = null,
                ShouldRefreshThread = false
            };
        }

        // Config-only path: skip source control and merge gates and rely on cloud state transition.
        if (!hasCodeDiffs && hasConfigChanges)
        {
            // The frontend typecheck runs before the backend build, and both always run. This lets
            // the reply report both outcomes together.
            var configFrontendResult = await NodeProcessAccessor.EnsureDependenciesAndTypecheckAsync(projectPath, ct, t);
            var configBackendResult = await DotnetProcessAccessor.EnsureRestoredAndBuildAsync(projectPath, ct, t);
            backendBuild = ToDto(configBackendResult, t);
            frontendBuild = ToDto(configFrontendResult, t);

            // Error parts are added in frontend-then-backend order and joined with a space into
            // the localized reason format.
            if (configBackendResult?.Success != true || configFrontendResult?.Success != true)
            {
                var configErrorParts = new List<string>();
                if (!configFrontendResult.Success) configErrorParts.Add(t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed));
                if (!configBackendResult.Success) configErrorParts.Add(t.T(LocalStringKey.Task_BackendBuildFailed));

                return new TaskCompletionResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Task_CannotCompleteTaskWithReason), string.Join(" ", configErrorParts)),
                    BackendBuild = backendBuild,
                    FrontendBuild = frontendBuild,
                    CommitSha = null
                };
            }

            // RepositoryChangesReadyForMerge = false tells the cloud that no branch merge is
            // expected for this completion.
            var configCompletionResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<CompleteTaskResponseDto>(
                "TaskManager",
                "CompleteTask",
                new CompleteTaskRequestDto
                {
                    ProjectId = request.ProjectId,
                    TaskId = request.TaskId,
                    RepositoryChangesReadyForMerge = false
                });

            // A missing cloud reply counts as a failure, here and on the merge path.
            if (configCompletionResult?.Success != true)
            {
                return new TaskCompletionResultDto
                {
                    Success = false,
                    Message = configCompletionResult?.Message,
                    BackendBuild = backendBuild,
                    FrontendBuild = frontendBuild,
                    CommitSha = null,
                    ShouldRefreshThread = false
                };
            }

            // The cloud's message is preferred when it is non-blank; otherwise the localized
            // config-completion message is used. No commit is made on this path, so CommitSha
            // stays null.
            return new TaskCompletionResultDto
            {
                Success = true,
                Message = string.IsNullOrWhiteSpace(configCompletionResult.Message)
                    ? t.T(LocalStringKey.Task_ConfigChangeCompletedSuccessfully)
                    : configCompletionResult.Message,
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = null,
                ShouldRefreshThread = false
            };
        }

        // The username from this record is passed to the save and sync steps for remote
        // operations.
        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
            "UserManager",
            "GetUserByIdAsync",
            new UserIdDto { UserId = _localUserContextService.UserId.ToString() });

        // Uses the same latest-thread rule as WorkTaskAsync. Guid.Empty means there is no thread
        // to attach git activity to, and the reply then reports a null ThreadId.
        var completionThreadId = task.ImplementationThreads
                                     .OrderByDescending(a => a.LastUpdated)
                                     .FirstOrDefault()?.ThreadId
                                 ?? Guid.Empty;

        // 1) Mark-as-Done finalizes source control state first (WIP, sync, build)
        var save = await _sourceControlEngine.SaveTaskBranchAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            task.BranchName!,
            user.GiteaUsername,
            $"Completed task {task.Name}",
            _localUserContextService.UserName,
            _localUserContextService.UserEmail,
            $"task:{task.Id}:mark-as-done",
            completionThreadId,
            "Mark-as-Done (save branch)");

        // The first save failed, so no commit SHA is reported. The git result is returned so the
        // client can show what blocked the save.
        if (!save.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = save.UserMessage,
                BackendBuild = null,
                FrontendBuild = null,
                CommitSha = null,
                ThreadId = completionThreadId == Guid.Empty ? null : completionThreadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = save
            };
        }
        // Kept as a fallback in case the post-build save reports no SHA of its own.
        string? commitSha = save.CommitSha;

        // Sync happens after the first save, so the task's changes are committed before main is
        // brought in. The builds below then check the combined result.
        var sync = await _sourceControlEngine.SyncTaskBranchWithMainForCompletionAsync(
            projectPath,
            task.BranchName!,
            user.GiteaUsername,
            completionThreadId,
            "Mark-as-Done (sync with main)");
        if (!sync.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = sync.UserMessage,
                BackendBuild = null,
                FrontendBuild = null,
                CommitSha = commitSha,
                ThreadId = completionThreadId == Guid.Empty ? null : completionThreadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = sync
            };
        }

        // Now run compile/typecheck gates after sync.
        var frontendTypecheckResult = await NodeProcessAccessor.EnsureDependenciesAndTypecheckAsync(projectPath, ct, t);
        // Both build gates run even when the frontend typecheck fails, so the reply can report
        // both outcomes.
        var dotnetBuildResult = await DotnetProcessAccessor.EnsureRestoredAndBuildAsync(projectPath, ct, t);
        backendBuild = ToDto(dotnetBuildResult, t);
        frontendBuild = ToDto(frontendTypecheckResult, t);

        // Error parts are added frontend first, then backend. This reply carries both build DTOs
        // but no commit SHA.
        if (dotnetBuildResult?.Success != true || frontendTypecheckResult?.Success != true)
        {
            var errorParts = new List<string>();
            if (!frontendTypecheckResult.Success) errorParts.Add(t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed));
            if (!dotnetBuildResult.Success) errorParts.Add(t.T(LocalStringKey.Task_BackendBuildFailed));

            return new TaskCompletionResultDto
            {
                Success = false,
                Message = string.Format(t.T(LocalStringKey.Task_CannotCompleteTaskWithReason), string.Join(" ", errorParts)),
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = null
            };
        }

        // Save again after build (to catch any changes from the gate)
        var saveAfterBuild = await _sourceControlEngine.SaveTaskBranchAsync(
            ProjectPathHelper.GetProjectRoot(project.Name),
            task.BranchName!,
            user.GiteaUsername,
            $"Completed task {task.Name}",
            _localUserContextService.UserName,
            _localUserContextService.UserEmail,
            $"task:{task.Id}:mark-as-done",
            completionThreadId,
            "Mark-as-Done (final save)");

        // A failure here keeps the SHA from the first save in the reply, alongside both build
        // results.
        if (!saveAfterBuild.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = saveAfterBuild.UserMessage,
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = commitSha,
                ThreadId = completionThreadId == Guid.Empty ? null : completionThreadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = saveAfterBuild
            };
        }

        // For example, if the second save returns a null CommitSha, the SHA from the first save is
        // reported instead.
        commitSha = saveAfterBuild.CommitSha ?? commitSha;

        // 2) Only after save+sync/build success, tell cloud we are ready for merge
        var completionResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<CompleteTaskResponseDto>(
            "TaskManager",
            "CompleteTask",
            new CompleteTaskRequestDto
            {
                ProjectId = request.ProjectId,
                TaskId = request.TaskId,
                RepositoryChangesReadyForMerge = true
            });

        if (completionResult?.Success != true)
        {
            // The thread id is converted to a string here. It is null only when the task has no
            // implementation threads.
            var latestThreadId = task.ImplementationThreads
                .OrderByDescending(a => a.LastUpdated)
                .FirstOrDefault()
                ?.ThreadId
                .ToString();

            try
            {
                // The merge failure is posted to the latest thread so the agent sees it. This is
                // skipped when there is no thread, and any exception is swallowed so the failure
                // reply is still returned.
                var mergeThreadId = task.ImplementationThreads
                                        .OrderByDescending(a => a.LastUpdated)
                                        .FirstOrDefault()?.ThreadId
                                    ?? Guid.Empty;

                if (mergeThreadId != Guid.Empty)
                {
                    await _sourceControlEngine.TryAppendSystemMessageAsync(
                        mergeThreadId,
                        $"Mark-as-Done: merge failed\nMessage: {completionResult?.Message}");
                }
            }
            catch
            {
                // Best effort only.
            }

            // The cloud's message is preferred when present; otherwise the reply says the task was
            // completed but the merge failed and must be resolved by hand.
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(completionResult?.Message)
                    ? t.T(LocalStringKey.Task_CompletedButMergeFailedResolveManually)
                    : completionResult.Message,
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = commitSha,
                ThreadId = latestThreadId,
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString()
            };
        }

        // On success, the final save's git result and the chosen commit SHA are returned, and no
        // thread refresh is requested.
        return new TaskCompletionResultDto
        {
            Success = true,
            Message = t.T(LocalStringKey.Task_CompletedAndMergedSuccessfully),
            BackendBuild = backendBuild,
            FrontendBuild = frontendBuild,
            CommitSha = commitSha,
            GitOperation = saveAfterBuild,
            ShouldRefreshThread = false
        };
    }

    /// <summary>
    /// Maps a frontend typecheck result. When the check fails, diagnostics with blank messages are
    /// dropped, and an empty Category becomes "Error". For example, a failed check whose
    /// diagnostics all have blank messages yields exactly one generic frontend error, so a failure
    /// always carries at least one error entry.
    /// </summary>
    private BuildResultDto ToDto(FrontendTypecheckResult? result, ILocalizer t)
    {
        if (result == null) return new BuildResultDto { Succeeded = false };

        var dto = new BuildResultDto
        {
            Succeeded = result.Success,
            Errors = new List<BuildErrorDto>(),
            Warnings = new List<BuildErrorDto>()
        };
        if (!result.Success)
        {
            foreach (var item in result.Diagnostics.Where(d => !string.IsNullOrWhiteSpace(d.Message)))
            {
                dto.Errors.Add(new BuildErrorDto
                {
                    FilePath = item.FilePath ?? string.Empty,
                    Line = item.LineNumber ?? 0,
                    Column = item.ColumnNumber ?? 0,
                    ErrorCode = item.Code ?? string.Empty,
                    Severity = string.IsNullOrWhiteSpace(item.Category) ? ErrorSeverity.Error.ToString() : item.Category,
                    Message = item.Message
                });
            }
            if (dto.Errors.Count == 0)
            {
                dto.Errors.Add(new BuildErrorDto
                {
                    FilePath = string.Empty,
                    Line = 0,
                    Column = 0,
                    ErrorCode = string.Empty,
                    Severity = ErrorSeverity.Error.ToString(),
                    Message = t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed)
                });
            }
        }
        return dto;
    }

    /// <summary>
    /// Maps a backend build result. Warning-severity diagnostics go to Warnings and all others go
    /// to Errors. For example, a failed build with only warnings keeps those warnings and also gets
    /// one generic backend error, because Errors would otherwise be empty.
    /// </summary>
    private BuildResultDto ToDto(BackendBuildResult? result, ILocalizer t)
    {
        if (result == null) return new BuildResultDto { Succeeded = false };

        var dto = new BuildResultDto
        {
            Succeeded = result.Success,
            Errors = new List<BuildErrorDto>(),
            Warnings = new List<BuildErrorDto>()
        };
        if (!result.Success)
        {
            foreach (var item in result.Diagnostics.Where(d => !string.IsNullOrWhiteSpace(d.Message)))
            {
                var err = new BuildErrorDto
                {
                    FilePath = item.FilePath ?? string.Empty,
                    Line = item.Line,
                    Column = item.Column,
                    ErrorCode = item.ErrorCode ?? string.Empty,
                    Severity = item.Severity.ToString(),
                    Message = item.Message
                };

                if (item.Severity == ErrorSeverity.Warning)
                    dto.Warnings.Add(err);
                else
                    dto.Errors.Add(err);
            }
            if (dto.Errors.Count == 0)
            {
                dto.Errors.Add(new BuildErrorDto
                {
                    FilePath = string.Empty,
                    Line = 0,
                    Column = 0,
                    ErrorCode = string.Empty,
                    Severity = ErrorSeverity.Error.ToString(),
                    Message = t.T(LocalStringKey.Task_BackendBuildFailed)
                });
            }
        }
        return dto;
    }


    /// <summary>
    /// Recursively maps a directory node and its subdirectories. Each file's Name becomes FileName
    /// and its RelativePath becomes FilePath.
    /// </summary>
    private DirectoryNodeDto ConvertDirectoryNodeToDto(Contracts.Domain.Database.DirectoryNode node) => new()
    {
        Name = node.Name,
        Subdirectories = node.Subdirectories.Select(ConvertDirectoryNodeToDto).ToList(),
        Files = node.Files.Select(file => new FileEntryDto
        {
            FileName = file.Name,
            FilePath = file.RelativePath
        }).ToList()
    };

    /// <summary>
    /// Uses global.RootDir, so it must run after RootDir is set. Because _global persists across
    /// calls, the case-insensitive name check stops a second Local entry from being added on later
    /// calls.
    /// </summary>
    private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
    {
        var localProjRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "App.Local.csproj");
        var localProjFull = Path.Combine(global.RootDir, localProjRelative);

        if (!File.Exists(localProjFull))
            return;

        if (global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
            return;

        global.Services.Add(new ServiceContext(
            "Local",
            localProjRelative)
        {
            ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Managers"),
            EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Engines"),
            AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Accessors"),
            UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Utilities"),

        });
    }

    /// <summary>
    /// Backslashes are normalized to slashes, a leading slash is removed, and the path is
    /// lowercased before matching. For example, "\Services\App.Api\appsettings.Development.json"
    /// becomes "services/app.api/appsettings.development.json", and its file name starts with
    /// appsettings and ends with .json, so it returns true. ".env" matches only at the root or as
    /// react-app/.env, so "react-app/src/.env" returns false.
    /// </summary>
    internal static bool IsReadOnlyFile(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var lower = normalized.ToLowerInvariant();
        var fileName = lower.Split('/').LastOrDefault() ?? string.Empty;

        // Focused read-only settings files only.
        if (lower == ".env" || lower == "react-app/.env")
            return true;

        if (lower.StartsWith("services/") && fileName.StartsWith("appsettings") && fileName.EndsWith(".json"))
            return true;

        return false;
    }
}
