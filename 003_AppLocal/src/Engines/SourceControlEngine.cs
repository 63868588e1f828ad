/*
 * Manages repositories on the Gitea host over its REST API with Basic authentication, and drives
 * the local clone through LocalGitRepositoryAccessor. The git password for each call is read from
 * SecureLocalStorage under the user's id. For branch work that user is the signed-in user in
 * LocalUserContextService. Pushes and fetches are skipped when no password is stored. Git failures
 * are returned as HandledFailure results, and some are also posted as a system message to the chat
 * thread through the cloud ThreadRunnerManager.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using App.Local.Accessors;
using App.Local.Utilities;
using App.ServiceInvoker;
using Contracts.Dto;
using Contracts.Dto.Chat;
using Contracts.Dto.LocalGit;
using LibGit2Sharp;
using Serilog;

namespace App.Local.Engines;

/// <summary>
/// Source control of the user's projects: branches opened, saved and synced on the local clone
/// (through <see cref="LocalGitRepositoryAccessor"/>) and repositories on the git host (Gitea's REST API
/// under GiteaHostUrl). Git calls authenticate as the user's git account with the password kept in
/// SecureLocalStorage since sign-up.
/// </summary>
public class SourceControlEngine
{
    private readonly LocalGitRepositoryAccessor _git;
    private readonly CloudServiceAccessor _cloud;
    private readonly LocalUserContextService _userContext;
    private readonly LocalAppConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;

    public SourceControlEngine(LocalGitRepositoryAccessor git, CloudServiceAccessor cloud, LocalUserContextService userContext,
        LocalAppConfiguration config, IHttpClientFactory httpClientFactory)
    {
        _git = git;
        _cloud = cloud;
        _userContext = userContext;
        _config = config;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Passwords are stored under the user id's string form, the same key the sign-up flow must
    /// use.
    /// </summary>
    public Task<string?> GetUserGitPassword(Guid userId)
        => Task.FromResult(SecureLocalStorage.GetGiteaPassword(userId.ToString()));

    /// <summary>Runs action with the user's git password; throws when none is stored.</summary>
    public async Task<T> WithValidGitPassword<T>(Guid userId, Func<string, Task<T>> action)
    {
        var password = await GetUserGitPassword(userId);
        // Both null and empty count as no password, and action is not run.
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("No git password is stored for this user; sign up again on this machine.");
        }
        return await action(password);
    }

    public async Task<CreateRepoResponseDto> CreateRemoteRepoAsync(CreateRepoRequestDto request)
    {
        // The cloud user record supplies the Gitea username that the request authenticates as.
        var user = await _cloud.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync", new UserIdDto { UserId = request.UserId.ToString() });
        var password = await GetUserGitPassword(request.UserId);
        // The repository is created under the owner organisation as private, with main as its
        // default branch.
        using var response = await SendAsync(HttpMethod.Post, $"api/v1/orgs/{request.Owner}/repos", user.GiteaUsername, password,
            new { name = request.RepoName, description = request.Description, @private = true, default_branch = "main" });
        if (!response.IsSuccessStatusCode)
        {
            // On failure the message carries the HTTP status code and the response body, and no
            // exception is thrown.
            return new CreateRepoResponseDto { Success = false, Message = $"Creating repository {request.Owner}/{request.RepoName} failed ({(int)response.StatusCode}): {await response.Content.ReadAsStringAsync()}" };
        }
        return new CreateRepoResponseDto { Success = true, Repository = await response.Content.ReadFromJsonAsync<RepositoryDto>(JsonDefaults.Options) };
    }

    /// <summary>
    /// Waits delay, then checks (up to three times) that the user sees the repository through the REST
    /// API and through git itself (an ls-remote).
    /// </summary>
    public async Task<OperationResultDto> VerifyRemoteRepoVisibleToUserAsync(string owner, string repoName, string username, string password, TimeSpan delay)
    {
        var error = string.Empty;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The delay comes before every attempt, the first one too. Three failed attempts
            // therefore wait at least three times delay in all.
            await Task.Delay(delay);
            try
            {
                using var response = await SendAsync(HttpMethod.Get, $"api/v1/repos/{owner}/{repoName}", username, password, null);
                if (!response.IsSuccessStatusCode)
                {
                    error = $"Repository {owner}/{repoName} is not visible to {username} ({(int)response.StatusCode}).";
                    // A non-success status skips the git check and goes to the next attempt.
                    continue;
                }
                // ToList forces the ls-remote to actually run. Success needs both the REST lookup
                // and git access to pass on the same attempt.
                Repository.ListRemoteReferences(RepoUrl(owner, repoName),
                    (_, _, _) => new UsernamePasswordCredentials { Username = username, Password = password }).ToList();
                return OperationResultDto.SuccessResult();
            }
            catch (Exception ex) when (ex is HttpRequestException or LibGit2SharpException)
            {
                error = ex.Message;
            }
        }
        // The failure carries the error from the last attempt.
        return OperationResultDto.Failure(error);
    }

    public async Task<OperationResultDto> DeleteRemoteRepoAsync(DeleteRepoRequestDto request)
    {
        // The repository's owner is the workspace's Gitea organisation, and the call runs as the
        // signed-in user.
        var workspace = await _cloud.InvokeCloudMethodAsync<WorkspaceDto>("WorkspaceManager", "GetWorkspaceByIdAsync", new WorkspaceIdDto { WorkspaceId = request.WorkspaceId });
        var user = await _cloud.InvokeCloudMethodAsync<UserDto>("UserManager", "GetUserByIdAsync", new UserIdDto { UserId = _userContext.UserId.ToString() });
        var password = await GetUserGitPassword(_userContext.UserId!.Value);
        using var response = await SendAsync(HttpMethod.Delete, $"api/v1/repos/{workspace.GiteaOrgName}/{request.RepoName}", user.GiteaUsername, password, null);
        // A 404 counts as success, so deleting a repository that is already gone does not fail.
        return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound
            ? OperationResultDto.SuccessResult()
            : OperationResultDto.Failure($"Deleting repository {workspace.GiteaOrgName}/{request.RepoName} failed ({(int)response.StatusCode}).");
    }

    /// <summary>Copies the kit's files into the clone (build output, node_modules and .git left out).</summary>
    public void CopyStarterKitToRepo(string repoRoot, string starterKitPath)
    {
        // A relative kit path is resolved against the application's base directory.
        var kit = Path.GetFullPath(starterKitPath, AppContext.BaseDirectory);
        foreach (var file in Directory.EnumerateFiles(kit, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(kit, file);
            // Files inside .git, bin, obj or node_modules at any depth of the kit are not copied.
            if (relative.Split(Path.DirectorySeparatorChar).Any(s => s is ".git" or "bin" or "obj" or "node_modules"))
            {
                continue;
            }
            var target = Path.Combine(repoRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing files in the clone are overwritten by the kit's version.
            File.Copy(file, target, true);
        }
    }

    public async Task<LocalGitOperationResultDto> OpenTaskBranchForWorkAsync(string repoRoot, string branchName, string giteaUsername,
        string operationKey, Guid projectId, Guid threadId, string operationLabel, string remoteName = "origin")
    {
        Log.Information("[{OperationKey}] {Label}: project {ProjectId}, thread {ThreadId}, branch {Branch}", operationKey, operationLabel, projectId, threadId, branchName);
        // The branch is created when it does not exist yet.
        return _git.OpenBranch(repoRoot, branchName, giteaUsername, await CurrentPassword(), operationLabel, remoteName, createIfMissing: true);
    }

    public async Task<LocalGitOperationResultDto> OpenVersionBranchForWorkAsync(string repoRoot, string branchName, string giteaUsername, string operationKey)
    {
        Log.Information("[{OperationKey}] open version branch {Branch}", operationKey, branchName);
        return _git.OpenBranch(repoRoot, branchName, giteaUsername, await CurrentPassword(), "Open version branch", "origin", createIfMissing: true);
    }

    /// <summary>Main checked out and brought up to date with the remote; uncommitted work elsewhere blocks it.</summary>
    public async Task<LocalGitOperationResultDto> PrepareLatestMainForRunAsync(string repoRoot, string? giteaUsername, string remoteName)
        => _git.OpenBranch(repoRoot, "main", giteaUsername, await CurrentPassword(), "Prepare latest main", remoteName, createIfMissing: false);

    /// <summary>Commits everything on the task branch (CommitSha null when there was nothing new) and pushes it.</summary>
    public async Task<LocalGitOperationResultDto> SaveTaskBranchAsync(string repoRoot, string branchName, string giteaUsername, string commitMessage,
        string authorName, string authorEmail, string operationKey, Guid threadId, string operationLabel)
    {
        try
        {
            var current = _git.GetCurrentBranch(repoRoot);
            // Nothing is staged or committed unless the task branch is the one checked out.
            if (current != branchName)
            {
                return Failed($"{operationLabel}: '{current}' is checked out, not the task branch '{branchName}'.");
            }
            // Everything is staged except the generated config that the accessor leaves out.
            _git.StageAll(repoRoot, leaveOutGeneratedConfig: true);
            var sha = _git.Commit(repoRoot, commitMessage, string.IsNullOrWhiteSpace(authorName) ? giteaUsername : authorName,
                string.IsNullOrWhiteSpace(authorEmail) ? $"{giteaUsername}@users.noreply" : authorEmail);
            var password = await CurrentPassword();
            // Without a stored password the commit stays local and the result still reports
            // success.
            if (!string.IsNullOrEmpty(password))
            {
                _git.Push(repoRoot, branchName, giteaUsername, password);
            }
            Log.Information("[{OperationKey}] {Label}: saved {Sha}", operationKey, operationLabel, sha);
            return new LocalGitOperationResultDto { Success = true, UserMessage = $"{operationLabel}: saved.", CommitSha = sha };
        }
        catch (Exception ex) when (ex is LibGit2SharpException or InvalidOperationException or IOException)
        {
            await TryAppendSystemMessageAsync(threadId, $"{operationLabel} failed: {ex.Message}");
            return Failed($"{operationLabel}: {ex.Message}");
        }
    }

    /// <summary>Merges the latest main into the task branch and pushes; conflicts are reported (and told to the thread).</summary>
    public async Task<LocalGitOperationResultDto> SyncTaskBranchWithMainForCompletionAsync(string repoRoot, string branchName, string giteaUsername,
        Guid threadId, string operationLabel)
    {
        try
        {
            // Without a password there is no fetch, and the merge uses whatever main the clone
            // already has.
            var password = await CurrentPassword();
            if (!string.IsNullOrEmpty(password))
            {
                _git.Fetch(repoRoot, giteaUsername, password);
            }
            // The merge commit's author comes from the signed-in user, falling back to the Gitea
            // username and its noreply address.
            var merge = _git.MergeMainIntoCurrentBranch(repoRoot, string.IsNullOrWhiteSpace(_userContext.UserName) ? giteaUsername : _userContext.UserName,
                string.IsNullOrWhiteSpace(_userContext.UserEmail) ? $"{giteaUsername}@users.noreply" : _userContext.UserEmail);
            // A failed merge, such as one with conflicts, is told to the thread and returned
            // unchanged, without a push.
            if (!merge.Success)
            {
                await TryAppendSystemMessageAsync(threadId, $"{operationLabel}: {merge.UserMessage}");
                return merge;
            }
            if (!string.IsNullOrEmpty(password))
            {
                _git.Push(repoRoot, branchName, giteaUsername, password);
            }
            return merge;
        }
        catch (Exception ex) when (ex is LibGit2SharpException or InvalidOperationException or IOException)
        {
            // Exceptions on this path are returned as a handled failure without posting to the
            // thread.
            return Failed($"{operationLabel}: {ex.Message}");
        }
    }

    public async Task TryAppendSystemMessageAsync(Guid threadId, string message)
    {
        // Guid.Empty stands for having no thread, so no message is sent.
        if (threadId == Guid.Empty) return;
        try
        {
            await _cloud.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto>("ThreadRunnerManager", "AppendSystemMessage",
                new AddSystemMessageToThreadRequestDto { ThreadId = threadId.ToString(), Content = message });
        }
        catch (Exception ex)
        {
            // A failed append is only logged, so the caller's own result is never changed by it.
            Log.Warning(ex, "Could not append a system message to thread {ThreadId}", threadId);
        }
    }

    /// <summary>
    /// Gives null when no user is signed in, which makes the callers skip push and fetch.
    /// </summary>
    private async Task<string?> CurrentPassword()
        => _userContext.UserId is { } userId ? await GetUserGitPassword(userId) : null;

    /// <summary>
    /// Builds a clone URL of the form {GiteaHostUrl}/{owner}/{repo}.git, with any trailing slash of
    /// the host removed first.
    /// </summary>
    private string RepoUrl(string owner, string repo) => $"{_config.GiteaHostUrl.TrimEnd('/')}/{owner}/{repo}.git";

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string username, string? password, object? body)
    {
        using var request = new HttpRequestMessage(method, $"{_config.GiteaHostUrl.TrimEnd('/')}/{path}");
        // Basic authentication of username:password in UTF-8. A null password becomes "username:"
        // with nothing after the colon.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }
        // The caller owns the returned response and disposes it.
        return await _httpClientFactory.CreateClient().SendAsync(request);
    }

    private static LocalGitOperationResultDto Failed(string message)
        => new() { Success = false, Kind = Contracts.Domain.Enums.LocalGitOperationResultKind.HandledFailure, UserMessage = message };
}
