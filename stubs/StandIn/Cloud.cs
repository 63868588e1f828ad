// Stands in for the product cloud: the managers and methods App.Local calls through
// CloudServiceAccessor (POST /api/{manager}/{method} with the user's bearer token), on an in-memory
// store. Its sign-in is SignIn.cs.
using System.Text.Json;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace StandIn;

public static class CloudEndpoints
{
    public static void MapCloud(this WebApplication app)
        => app.MapPost("/api/{manager}/{method}", (HttpContext context, string manager, string method, Cloud cloud) => cloud.ServeAsync(context, manager, method));
}

/// <summary>
/// The cloud's store and handlers (registered with <see cref="On{TRequest}"/>).
/// Handlers run one at a time under <see cref="Lock"/>; a lookup that finds nothing answers null.
/// </summary>
public class Cloud
{
    private readonly Dictionary<string, Func<string, Guid?, object?>> _handlers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<Cloud> _log;

    public readonly object Lock = new();

    /// <summary>The cloud's users by id; sign-in issues tokens for these.</summary>
    public Dictionary<Guid, UserDto> Users { get; } = new();

    /// <summary>Managers whose calls answer 500, set only by a test's own call (a cloud failure).</summary>
    public HashSet<string> FailingManagers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Calls ("Manager/Method") that answer null without running their handler, set only by a test's own call (a cloud reply with no result).</summary>
    public HashSet<string> NullAnswers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Cloud(ILogger<Cloud> log)
    {
        _log = log;
        Insights();
        Azure();
        Projects();
        Tasks();
        Coding();
        Envs();
    }

    public UserDto AddUser(string email, string name)
    {
        var user = new UserDto { Id = Guid.NewGuid(), Email = email, Name = name };
        Users[user.Id] = user;
        return user;
    }

    /// <summary>Serves POST /api/{manager}/{method}: the handler gets the request DTO and the caller's user id (the token's sub).</summary>
    public void On<TRequest>(string manager, string method, Func<TRequest, Guid?, object?> handler)
        => _handlers[$"{manager}/{method}"] = (json, userId) => handler(JsonSerializer.Deserialize<TRequest>(json, StandInProgram.Json)!, userId);

    public async Task ServeAsync(HttpContext context, string manager, string method)
    {
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        var userId = SignIn.UserIdOf(context);
        _log.LogInformation("Cloud {Manager}.{Method} (user {UserId})", manager, method, userId);
        int status;
        object? result;
        try
        {
            lock (Lock)
            {
                if (!_handlers.TryGetValue($"{manager}/{method}", out var handler))
                {
                    throw new KeyNotFoundException($"The cloud has no {manager}.{method}.");
                }
                if (FailingManagers.Contains(manager))
                {
                    throw new InvalidOperationException($"{manager} is failing.");
                }
                result = NullAnswers.Contains($"{manager}/{method}") ? null : handler(string.IsNullOrWhiteSpace(body) ? "null" : body, userId);
                status = StatusCodes.Status200OK;
            }
        }
        catch (Exception ex)
        {
            status = ex switch
            {
                KeyNotFoundException => StatusCodes.Status404NotFound,
                UnauthorizedAccessException => StatusCodes.Status401Unauthorized,
                _ => StatusCodes.Status500InternalServerError
            };
            result = new { error = ex.Message };
        }
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(result, StandInProgram.Json);
    }

    /// <summary>Every record InsightsManager.LogInvocation received.</summary>
    public List<LogInvocationRequestDto> Invocations { get; } = new();

    private void Insights()
    {
        On<LogInvocationRequestDto>("InsightsManager", "LogInvocation", (request, _) =>
        {
            Invocations.Add(request);
            return new OperationResultDto { Success = true };
        });
    }

    /// <summary>Workspaces by id; sign-up gives each new user one, with its own git organisation.</summary>
    public Dictionary<Guid, WorkspaceDto> Workspaces { get; } = new();

    /// <summary>The owner (user id) of each workspace.</summary>
    public Dictionary<Guid, Guid> WorkspaceOwners { get; } = new();

    /// <summary>Git host passwords by git user name, issued at sign-up.</summary>
    public Dictionary<string, string> GitPasswords { get; } = new(StringComparer.OrdinalIgnoreCase);

    private void Azure()
    {
        On<NewUserSignUpRequestDto>("UserManager", "CreateUserAsync", (request, _) =>
        {
            if (string.IsNullOrWhiteSpace(request.Email) || !request.Email.Contains('@'))
                throw new ArgumentException("A valid email is required.");
            if (Users.Values.Any(u => string.Equals(u.Email, request.Email, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A user with email {request.Email} already exists.");
            var user = AddUser(request.Email.Trim(), string.IsNullOrWhiteSpace(request.Name) ? request.Email.Trim() : request.Name.Trim());
            var gitName = new string(user.Email.Split('@')[0].ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            gitName = (gitName.Length == 0 ? "user" : gitName) + "-" + user.Id.ToString("N")[..6];
            user.GiteaUsername = gitName;
            var password = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18));
            GitPasswords[gitName] = password;
            var workspace = new WorkspaceDto { WorkspaceId = Guid.NewGuid(), WorkspaceName = $"{user.Name}'s workspace", GiteaOrgName = gitName + "-org", IsUserOwner = true };
            Workspaces[workspace.WorkspaceId] = workspace;
            WorkspaceOwners[workspace.WorkspaceId] = user.Id;
            return new CreateUserResponseDto { User = user, GiteaPassword = password };
        });

        On<UpdateMicrosoftAccountInfoRequestDto>("UserManager", "UpdateMicrosoftAccountInfoAsync", (request, userId) =>
        {
            if (userId == null || !Guid.TryParse(request.UserId, out var id) || id != userId)
                throw new UnauthorizedAccessException("Only the signed-in user can update their Microsoft account.");
            if (!Users.TryGetValue(id, out var user))
                return new OperationResultDto { Success = false, Message = "User not found." };
            user.MicrosoftId = request.MicrosoftId;
            return new OperationResultDto { Success = true };
        });
    }

    /// <summary>Projects by id; their repositories live on the git host (GitHost.cs).</summary>
    public Dictionary<Guid, ProjectFullDto> ProjectStore { get; } = new();
    /// <summary>Versions each project had, the last one active.</summary>
    public Dictionary<Guid, List<Contracts.Dto.Projects.VersionDto>> Versions { get; } = new();
    public Dictionary<Guid, Contracts.Dto.CoreContext.SystemContextDto> SystemContexts { get; } = new();

    private void Projects()
    {
        On<WorkspaceIdDto>("WorkspaceManager", "GetWorkspaceByIdAsync", (r, userId) =>
            Workspaces.TryGetValue(r.WorkspaceId, out var w) && WorkspaceOwners[w.WorkspaceId] == userId ? w : null);
        On<UserIdDto>("UserManager", "GetUserByIdAsync", (r, _) => Guid.TryParse(r.UserId, out var id) ? Users.GetValueOrDefault(id) : null);
        On<GetUserInfoRequestDto>("UserManager", "GetUserInfoAsync", (_, userId) =>
            userId is { } id && Users.TryGetValue(id, out var u) ? new UserInfoDto { Id = u.Id, Name = u.Name, Email = u.Email, GiteaUserName = u.GiteaUsername } : null);

        On<CreateProjectRequestDto>("ProjectManager", "CreateNewProject", (r, userId) =>
        {
            if (!Workspaces.TryGetValue(r.WorkspaceId, out var w) || WorkspaceOwners[w.WorkspaceId] != userId)
                return new CreateProjectResponseDto { Success = false, Message = "Workspace not found." };
            if (ProjectStore.Values.Any(p => p.WorkspaceId == r.WorkspaceId && string.Equals(p.Name, r.Name, StringComparison.OrdinalIgnoreCase)))
                return new CreateProjectResponseDto { Success = false, Message = $"A project named {r.Name} already exists." };
            var project = new ProjectFullDto
            {
                Id = Guid.NewGuid(), WorkspaceId = r.WorkspaceId, Name = r.Name, UserFriendlyName = r.UserFriendlyName, Description = r.Description,
                GiteaRepoName = r.RepoName, GiteaRepoOwner = r.GiteaRepoOwner, UseVersionFlow = r.UseVersionFlow,
                Flavor = r.IsDesktopElectronProject ? Contracts.Dto.Projects.ProjectFlavorDto.Desktop : Contracts.Dto.Projects.ProjectFlavorDto.Web
            };
            ProjectStore[project.Id] = project;
            return new CreateProjectResponseDto { Success = true, Project = new ProjectDto
            {
                Id = project.Id, WorkspaceId = project.WorkspaceId, Name = project.Name, UserFriendlyName = project.UserFriendlyName,
                Description = project.Description, Flavor = project.Flavor, UseVersionFlow = r.UseVersionFlow, UpdatedDateUtc = DateTime.UtcNow
            } };
        });
        On<ProjectIdDto>("ProjectManager", "GetProjectFull", (r, _) => ProjectStore.GetValueOrDefault(r.ProjectId));
        On<ProjectIdDto>("ProjectManager", "GetProjectProvisioningInfoAsync", (r, _) =>
        {
            if (!ProjectStore.TryGetValue(r.ProjectId, out var p)) return null;
            var w = Workspaces[p.WorkspaceId];
            return new ProjectProvisioningInfoDto
            {
                ProjectId = p.Id, ProjectName = p.Name, UserFriendlyName = p.UserFriendlyName, ProjectDescription = p.Description,
                WorkspaceId = w.WorkspaceId, WorkspaceName = w.WorkspaceName, GiteaOrgName = p.GiteaRepoOwner, GiteaRepoName = p.GiteaRepoName
            };
        });
        On<ProjectIdDto>("ProjectManager", "GetProjectOverviewByIdAsync", (r, _) =>
            ProjectStore.TryGetValue(r.ProjectId, out var p)
                ? new ProjectOverviewDto
                {
                    Id = p.Id, WorkspaceId = p.WorkspaceId, Name = p.Name, UserFriendlyName = p.UserFriendlyName, Description = p.Description,
                    UsesShadcnUi = p.UsesShadcnUi, Flavor = p.Flavor, UseVersionFlow = p.UseVersionFlow ?? false
                }
                : null);
        On<ProjectFullDto>("ProjectManager", "UpdateProjectInfo", (r, _) =>
        {
            if (!ProjectStore.ContainsKey(r.Id)) return new OperationResultDto { Success = false, Message = "Project not found." };
            ProjectStore[r.Id] = r;
            return new OperationResultDto { Success = true };
        });
        On<DeleteProjectRequestDto>("ProjectManager", "DeleteProject", (r, _) =>
        {
            if (!ProjectStore.Remove(r.ProjectId, out var p)) return new DeleteProjectResultDto { Success = false, Message = "Project not found." };
            Versions.Remove(p.Id);
            SystemContexts.Remove(p.Id);
            var repoDeleted = GitHost.DeleteRepo(p.GiteaRepoOwner, p.GiteaRepoName);
            return new DeleteProjectResultDto
            {
                Success = repoDeleted, GiteaRepoDeleted = repoDeleted, Message = "Project deleted.",
                GiteaRepoError = repoDeleted ? null : $"Repository {p.GiteaRepoOwner}/{p.GiteaRepoName} not found."
            };
        });
        On<Contracts.Dto.Versions.CreateVersionRequestDto>("ProjectVersionManager", "CreateVersionAsync", (r, _) =>
        {
            if (!ProjectStore.TryGetValue(r.ProjectId, out var p)) return null;
            var versions = Versions.TryGetValue(p.Id, out var list) ? list : Versions[p.Id] = new();
            var version = new Contracts.Dto.Projects.VersionDto { Id = Guid.NewGuid(), VersionNumber = versions.Count + 1, CreatedAtUtc = DateTime.UtcNow };
            version.Branch = $"version-{version.VersionNumber}";
            versions.Add(version);
            p.ActiveVersion = version;
            return version;
        });
        On<GetSystemContextRequestDto>("SystemContextManager", "GetSystemContext", (r, _) =>
            !ProjectStore.ContainsKey(r.ProjectId) ? null
            : SystemContexts.TryGetValue(r.ProjectId, out var c) ? c : SystemContexts[r.ProjectId] = new Contracts.Dto.CoreContext.SystemContextDto());
        On<Contracts.Dto.Tasks.GetTaskByBranchNameRequestDto>("TaskManager", "GetTaskByBranchName", (r, _) => new Contracts.Dto.Tasks.GetTaskByBranchNameResponseDto
        {
            Task = PlannedTasks.Values.Where(t => t.ProjectId == r.ProjectId && t.Task.BranchName == r.BranchName).Select(t => t.Task).FirstOrDefault()
        });
    }

    /// <summary>Tasks the cloud planned, by id (a test adds them with <see cref="AddTask"/>), with their project.</summary>
    public Dictionary<Guid, (Guid ProjectId, Contracts.Dto.Tasks.PlannedTaskDto Task)> PlannedTasks { get; } = new();
    /// <summary>Agent threads by id with the messages appended to them.</summary>
    public Dictionary<Guid, List<object>> Threads { get; } = new();
    /// <summary>Per-project environment values for local runs, set by a test's own call.</summary>
    public Dictionary<Guid, Contracts.Dto.Tasks.TaskSecretsForLocalRunDto> LocalRunSecrets { get; } = new();
    /// <summary>Projects whose active task-planning thread was cleared.</summary>
    public HashSet<Guid> ClearedPlanningThreads { get; } = new();

    public Contracts.Dto.Tasks.PlannedTaskDto AddTask(Guid projectId, string name, Guid? assignedToUserId, List<ConfigDiffDto>? configDiffs = null)
    {
        var task = new Contracts.Dto.Tasks.PlannedTaskDto
        {
            Id = Guid.NewGuid(), Name = name, AssignedToUserId = assignedToUserId, Status = Contracts.Domain.Enums.TaskStatus.ToStart,
            CanResumeOrImplement = true, ConfigDiffs = configDiffs ?? new()
        };
        PlannedTasks[task.Id] = (projectId, task);
        return task;
    }

    /// <summary>The task of this project; a completed task is no longer served.</summary>
    private Contracts.Dto.Tasks.PlannedTaskDto? FindTask(Guid projectId, Guid taskId) =>
        PlannedTasks.TryGetValue(taskId, out var t) && t.ProjectId == projectId && t.Task.Status != Contracts.Domain.Enums.TaskStatus.Complete ? t.Task : null;

    private void Tasks()
    {
        On<TaskRequestDto>("TaskManager", "GetTask", (r, _) => FindTask(r.ProjectId, r.TaskId));
        On<AddThreadToTaskRequestDto>("TaskManager", "AddThreadToTask", (r, _) =>
        {
            var task = FindTask(r.ProjectId, r.TaskId);
            if (task == null || !Threads.ContainsKey(r.ThreadId)) return new OperationResultDto { Success = false, Message = "Task or thread not found." };
            task.ImplementationThreads.Add(new Contracts.Dto.Chat.ThreadSummaryDto { ThreadId = r.ThreadId, LastUpdated = DateTime.UtcNow });
            return new OperationResultDto { Success = true };
        });
        On<Contracts.Dto.Tasks.MarkTaskInProgressRequestDto>("TaskManager", "MarkTaskInProgress", (r, _) =>
        {
            var task = FindTask(r.ProjectId, r.TaskId);
            if (task == null) return new OperationResultDto { Success = false, Message = "Task not found." };
            task.BranchName = r.BranchName;
            task.Status = Contracts.Domain.Enums.TaskStatus.InProgress;
            return new OperationResultDto { Success = true };
        });
        On<Contracts.Dto.Tasks.CompleteTaskRequestDto>("TaskManager", "CompleteTask", (r, userId) =>
        {
            var task = FindTask(r.ProjectId, r.TaskId);
            if (task == null) return new Contracts.Dto.Tasks.CompleteTaskResponseDto { Success = false, Message = "Task not found." };
            if (task.AssignedToUserId != userId) return new Contracts.Dto.Tasks.CompleteTaskResponseDto { Success = false, Message = "Only the assigned user can complete the task." };
            var error = r.RepositoryChangesReadyForMerge ? MergeIntoMain(r.ProjectId, task.BranchName!, userId) : null;
            if (error != null)
            {
                task.Status = Contracts.Domain.Enums.TaskStatus.MergeBlocked;
                return new Contracts.Dto.Tasks.CompleteTaskResponseDto { Success = false, Message = error };
            }
            task.Status = Contracts.Domain.Enums.TaskStatus.Complete;
            return new Contracts.Dto.Tasks.CompleteTaskResponseDto { Success = true, RepositoryChangesMerged = r.RepositoryChangesReadyForMerge };
        });
        On<Contracts.Dto.Chat.Runner.CreateThreadRequestDto>("ThreadRunnerManager", "CreateThread", (r, _) =>
        {
            var id = Guid.NewGuid();
            Threads[id] = new List<object>();
            return new Contracts.Dto.Chat.Runner.CreateThreadResponseDto { Success = true, ThreadId = id.ToString() };
        });
        On<Contracts.Dto.Chat.Runner.GetThreadSnapshotRequestDto>("ThreadRunnerManager", "GetThreadSnapshot", (r, _) =>
            Guid.TryParse(r.ThreadId, out var id) && Threads.TryGetValue(id, out var messages)
                ? new Contracts.Dto.Chat.Runner.ThreadSnapshotDto { ThreadId = r.ThreadId, Messages = messages.ToList() }
                : null);
        On<Contracts.Dto.Chat.AddSystemMessageToThreadRequestDto>("ThreadRunnerManager", "AppendSystemMessage", (r, _) =>
        {
            if (!Guid.TryParse(r.ThreadId, out var id) || !Threads.TryGetValue(id, out var messages))
                return new Contracts.Dto.Chat.AddSystemMessageToThreadResponseDto { Success = false, ErrorMessage = "Thread not found." };
            messages.Add(new Dictionary<string, string> { ["Type"] = "SystemMessageDto", ["Content"] = r.Content });
            return new Contracts.Dto.Chat.AddSystemMessageToThreadResponseDto { Success = true };
        });
        On<ProjectIdDto>("ProjectManager", "ClearActiveTaskPlanningThreadAsync", (r, _) =>
        {
            ClearedPlanningThreads.Add(r.ProjectId);
            return new OperationResultDto { Success = true };
        });
        On<Contracts.Dto.Tasks.GetTaskSecretsForLocalRunRequestDto>("ProjectManager", "GetSecretsForLocalRunAsync", (r, _) =>
            LocalRunSecrets.TryGetValue(r.ProjectId, out var secrets) ? secrets : new Contracts.Dto.Tasks.TaskSecretsForLocalRunDto { BackEndEnvVars = new(), FrontEndEnvVars = new() });
    }

    /// <summary>
    /// Merges the task branch into main in the project's bare repository on the git host (a merge
    /// commit made without a work tree); answers the error, or null when merged.
    /// </summary>
    private string? MergeIntoMain(Guid projectId, string branch, Guid? userId)
    {
        // The project's repository is read through the cloud's own GetProjectFull handler.
        var project = _handlers.TryGetValue("ProjectManager/GetProjectFull", out var getProject)
            ? getProject(JsonSerializer.Serialize(new ProjectIdDto { ProjectId = projectId }, StandInProgram.Json), userId) as ProjectFullDto
            : null;
        if (project == null) return "Project not found.";
        var repo = GitHost.RepoPath(project.GiteaRepoOwner, project.GiteaRepoName);
        var (treeOk, tree) = RunGit(repo, "merge-tree", "--write-tree", "refs/heads/main", $"refs/heads/{branch}");
        if (!treeOk) return $"Merge conflict between {branch} and main: {tree}";
        var (commitOk, commit) = RunGit(repo, "-c", "user.name=Cloud", "-c", "user.email=cloud@standin.local",
            "commit-tree", tree.Split('\n')[0], "-p", "refs/heads/main", "-p", $"refs/heads/{branch}", "-m", $"Merge {branch} into main");
        if (!commitOk) return commit;
        var (refOk, refOut) = RunGit(repo, "update-ref", "refs/heads/main", commit);
        return refOk ? null : refOut;
    }

    private static (bool Ok, string Output) RunGit(string repo, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = repo };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode == 0, output.Trim());
    }

    private void Coding()
    {
        On<Contracts.Dto.Tasks.AddConfigDiffToTaskRequestDto>("TaskManager", "AddConfigDiffToTask", (r, _) =>
        {
            var task = FindTask(r.ProjectId, r.TaskId);
            if (task == null) return new OperationResultDto { Success = false, Message = "Task not found." };
            // A secret's value stays in the cloud; the diff carries only its id.
            Guid? secretId = r.IsSecret && r.SecretValue != null ? Guid.NewGuid() : null;
            task.ConfigDiffs ??= new();
            task.ConfigDiffs.Add(new ConfigDiffDto
            {
                Operation = r.Operation,
                Value = new ConfigValueDto(r.ConfigName, r.Type, r.IsSecret ? null : r.ConfigValue, r.IsSecret, secretId, r.Description)
            });
            return new OperationResultDto { Success = true };
        });
        On<Contracts.Dto.Tasks.ClearTaskConfigDiffsRequestDto>("TaskManager", "ClearTaskConfigDiffs", (r, _) =>
        {
            var task = FindTask(r.ProjectId, r.TaskId);
            if (task == null) return new OperationResultDto { Success = false, Message = "Task not found." };
            task.ConfigDiffs?.Clear();
            return new OperationResultDto { Success = true };
        });
    }

    /// <summary>Secrets the cloud keeps for projects and their environments, by id.</summary>
    public Dictionary<Guid, (Guid ProjectId, string Name, string Value)> Secrets { get; } = new();

    /// <summary>The Supabase organization and Azure subscription connected to each workspace (set by a test, as the cloud's settings would).</summary>
    public Dictionary<Guid, (string SupabaseOrganizationId, string AzureSubscriptionId, string AzureTenantId)> WorkspaceConnections { get; } = new();

    /// <summary>Workspaces with a valid payment method; only a test's own call adds one.</summary>
    public HashSet<Guid> PaidWorkspaces { get; } = new();

    /// <summary>Deployment runs by id: the environment, the release branch and the commit it deploys.</summary>
    public Dictionary<string, (Guid ProjectId, string Environment, string Branch, string Sha)> DeployRuns { get; } = new();

    private static readonly Dictionary<Contracts.Domain.Enums.ZensaVexCloudTier, string> SizeSlugs = new()
    {
        [Contracts.Domain.Enums.ZensaVexCloudTier.Tiny] = "s-1vcpu-1gb", [Contracts.Domain.Enums.ZensaVexCloudTier.Basic] = "s-1vcpu-2gb",
        [Contracts.Domain.Enums.ZensaVexCloudTier.Standard] = "s-2vcpu-4gb", [Contracts.Domain.Enums.ZensaVexCloudTier.Premium] = "s-4vcpu-8gb"
    };

    /// <summary>The project as the cloud's own GetProjectFull handler serves it; changes are kept with <see cref="SaveProject"/>.</summary>
    private ProjectFullDto? GetProject(Guid projectId, Guid? userId) =>
        _handlers.TryGetValue("ProjectManager/GetProjectFull", out var get)
            ? get(JsonSerializer.Serialize(new ProjectIdDto { ProjectId = projectId }, StandInProgram.Json), userId) as ProjectFullDto
            : null;

    private void SaveProject(ProjectFullDto project, Guid? userId) =>
        _handlers["ProjectManager/UpdateProjectInfo"](JsonSerializer.Serialize(project, StandInProgram.Json), userId);

    private static ProjectEnvironmentDto? EnvironmentOf(ProjectFullDto? project, string name) =>
        project?.Environments.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    private Guid StoreSecret(Guid projectId, string name, string value)
    {
        var id = Secrets.FirstOrDefault(s => s.Value.ProjectId == projectId && s.Value.Name == name).Key;
        id = id == Guid.Empty ? Guid.NewGuid() : id;
        Secrets[id] = (projectId, name, value);
        return id;
    }

    private void Envs()
    {
        // Provisioning info carries the workspace's connections.
        if (_handlers.TryGetValue("ProjectManager/GetProjectProvisioningInfoAsync", out var provisioningInfo))
        {
            _handlers["ProjectManager/GetProjectProvisioningInfoAsync"] = (json, userId) =>
            {
                var info = provisioningInfo(json, userId) as ProjectProvisioningInfoDto;
                if (info != null && WorkspaceConnections.TryGetValue(info.WorkspaceId, out var c))
                    (info.SupabaseOrganizationId, info.AzureSubscriptionId, info.AzureTenantId) = c;
                return info;
            };
        }

        On<StoreProjectSecretRequestDto>("ProjectManager", "StoreProjectSecret", (r, userId) =>
            GetProject(r.ProjectId, userId) is null || string.IsNullOrEmpty(r.SecretValue)
                ? new StoreProjectSecretResponseDto { Success = false }
                : new StoreProjectSecretResponseDto { Success = true, SecretId = StoreSecret(r.ProjectId, r.Name, r.SecretValue) });

        On<SetEnvironmentSecretValueRequestDto>("ProjectManager", "SetEnvironmentSecretValueAsync", (r, userId) =>
            EnvironmentOf(GetProject(r.ProjectId, userId), r.EnvironmentName) is not { } env
                ? new SecretOperationResultDto { Success = false, Message = $"Environment '{r.EnvironmentName}' was not found." }
                : new SecretOperationResultDto { Success = true, SecretId = StoreSecret(r.ProjectId, $"{env.Name}/{r.Type}/{r.ConfigKey}", r.SecretValue) });

        On<ProjectIdDto>("WorkspaceManager", "GetWorkspacePaymentMethodStatusForProjectAsync", (r, userId) =>
        {
            if (GetProject(r.ProjectId, userId) is not { } project)
                return new WorkspacePaymentMethodStatusResponseDto { Success = false, Message = "Project not found." };
            var paid = PaidWorkspaces.Contains(project.WorkspaceId);
            return new WorkspacePaymentMethodStatusResponseDto
            {
                Success = true,
                WorkspaceId = project.WorkspaceId,
                HasValidPaymentMethod = paid,
                Message = paid ? string.Empty : "The workspace has no valid payment method; add one in billing to use the hosted cloud."
            };
        });

        On<ProvisionZensaVexCloudEnvironmentRequestDto>("ZensaVexCloudManager", "ProvisionZensaVexCloudEnvironmentAsync", (r, userId) =>
        {
            var project = GetProject(r.ProjectId, userId);
            if (EnvironmentOf(project, r.EnvironmentName) is not { } env)
                return new ProvisionZensaVexCloudEnvironmentResponseDto { Success = false, Message = $"Environment '{r.EnvironmentName}' was not found." };
            if (!PaidWorkspaces.Contains(project!.WorkspaceId))
                return new ProvisionZensaVexCloudEnvironmentResponseDto { Success = false, Message = "The workspace has no valid payment method." };
            if (string.IsNullOrEmpty(env.ZensaVexCloudMachineId))
            {
                env.ZensaVexCloudMachineId = Random.Shared.NextInt64(100_000_000, 999_999_999).ToString();
                env.ZensaVexCloudMachineIpV4 = $"10.{Random.Shared.Next(256)}.{Random.Shared.Next(256)}.{Random.Shared.Next(1, 255)}";
                env.ZensaVexCloudRegion = "nyc3";
                env.ZensaVexCloudSizeSlug = SizeSlugs[Contracts.Domain.Enums.ZensaVexCloudTier.Tiny];
                env.ZensaVexCloudFirewallId = Guid.NewGuid().ToString();
                env.ZensaVexCloudSshKeyId = Random.Shared.NextInt64(1_000_000, 9_999_999);
                env.ZensaVexCloudSshKeyFingerprintSecretId = StoreSecret(project.Id, $"{env.Name}/ssh-fingerprint", Convert.ToHexString(Guid.NewGuid().ToByteArray()));
                env.ZensaVexCloudSshPrivateKeySecretId = StoreSecret(project.Id, $"{env.Name}/ssh-private-key", Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
                env.ZensaVexCloudDomainName = $"{project.Name}-{env.Name}".ToLowerInvariant().Replace(' ', '-') + ".apps.zensavex.test";
                SaveProject(project, userId);
            }
            return new ProvisionZensaVexCloudEnvironmentResponseDto { Success = true, FrontendDomain = env.ZensaVexCloudDomainName };
        });

        On<DestroyZensaVexCloudEnvironmentRequestDto>("ZensaVexCloudManager", "DestroyZensaVexCloudEnvironmentAsync", (r, userId) =>
        {
            var project = GetProject(r.ProjectId, userId);
            if (EnvironmentOf(project, r.EnvironmentName) is not { } env)
                return new OperationResultDto { Success = false, Message = $"Environment '{r.EnvironmentName}' was not found." };
            Secrets.Remove(env.ZensaVexCloudSshKeyFingerprintSecretId);
            Secrets.Remove(env.ZensaVexCloudSshPrivateKeySecretId);
            env.ZensaVexCloudMachineId = env.ZensaVexCloudMachineIpV4 = env.ZensaVexCloudRegion = env.ZensaVexCloudSizeSlug = string.Empty;
            env.ZensaVexCloudFirewallId = env.ZensaVexCloudDomainName = string.Empty;
            env.ZensaVexCloudSshKeyId = 0;
            env.ZensaVexCloudSshKeyFingerprintSecretId = env.ZensaVexCloudSshPrivateKeySecretId = Guid.Empty;
            SaveProject(project!, userId);
            return new OperationResultDto { Success = true };
        });

        On<ResizeZensaVexCloudEnvironmentRequestDto>("ZensaVexCloudManager", "ResizeZensaVexCloudEnvironmentAsync", (r, userId) =>
        {
            var project = GetProject(r.ProjectId, userId);
            if (EnvironmentOf(project, r.EnvironmentName) is not { } env || string.IsNullOrEmpty(env.ZensaVexCloudMachineId))
                return new OperationResultDto { Success = false, Message = $"Environment '{r.EnvironmentName}' has no hosted-cloud machine." };
            env.ZensaVexCloudSizeSlug = SizeSlugs[r.TargetTier];
            SaveProject(project!, userId);
            return new OperationResultDto { Success = true, Message = $"Resized to {r.TargetTier}." };
        });

        // A deploy points release/<environment> at the head of main in the project's git host repository;
        // its run then reports success and records the deployed commit on the environment.
        On<DeployEnvironmentServerRequestDto>("ProjectManager", "StartDeployEnvironmentAsync", (r, userId) =>
        {
            var project = GetProject(r.ProjectId, userId);
            if (EnvironmentOf(project, r.EnvironmentName) is not { } env)
                return new StartDeployEnvironmentResponseDto { Success = false, Message = $"Environment '{r.EnvironmentName}' was not found." };
            var repo = GitHost.RepoPath(project!.GiteaRepoOwner, project.GiteaRepoName);
            var branch = "release/" + new string(env.Name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            var (ok, sha) = Directory.Exists(repo) ? RunGit(repo, "rev-parse", "--verify", "main^{commit}") : (false, "");
            if (!ok || !RunGit(repo, "branch", "-f", branch, sha).Ok)
                return new StartDeployEnvironmentResponseDto { Success = false, Message = "The repository has no main branch to deploy." };
            var runId = Guid.NewGuid().ToString("N");
            DeployRuns[runId] = (project.Id, env.Name, branch, sha);
            return new StartDeployEnvironmentResponseDto { Success = true, BranchName = branch, RunId = runId };
        });

        On<GetDeploymentStatusRequestDto>("ProjectManager", "GetDeploymentStatusAsync", (r, userId) =>
        {
            if (!DeployRuns.TryGetValue(r.RunId, out var run) || run.ProjectId != r.ProjectId || run.Branch != r.BranchName)
                return new GetDeploymentStatusResponseDto { Completed = true, Success = false, Message = "Deployment run not found." };
            var project = GetProject(run.ProjectId, userId);
            if (EnvironmentOf(project, run.Environment) is { } env && env.CommitSha != run.Sha)
            {
                env.CommitSha = run.Sha;
                SaveProject(project!, userId);
            }
            return new GetDeploymentStatusResponseDto { Completed = true, Success = true, Message = $"Deployed {run.Sha[..7]} from {run.Branch}." };
        });
    }
}
