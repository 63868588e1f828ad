/*
 * Wraps LibGit2Sharp operations on a local working copy. Each public method opens its own
 * Repository on the root path and disposes it before returning, so no repository state is kept
 * between calls. Change maps, diffs and discards all compare against ForkPoint, the merge base of
 * HEAD with origin/main (or local main). OpenBranch fetches, refuses to switch while non-config
 * work is uncommitted, then checks out, tracks or creates the branch, pushes a newly created
 * branch when it has a password, and fast-forwards a clean branch. Merges and switches report
 * their outcome as a LocalGitOperationResultDto, while Push throws when the remote rejects it.
 */
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace App.Local.Accessors;

/// <summary>
/// Git on the project's working copy (LibGit2Sharp). Paths are relative to the repository root with
/// forward slashes. "Changes" are the working tree against the fork point from main (the merge base
/// of HEAD and origin/main, or main), so committed task work still counts as changed.
/// </summary>
public class LocalGitRepositoryAccessor
{
    /// <summary>
    /// Keys are changed paths and values their DiffType, taken from the fork-point tree compared
    /// with the index and working directory together. When HEAD has no commit, ForkPoint returns
    /// null and a null tree is passed.
    /// </summary>
    public Dictionary<string, DiffType> GetChangedFileMap(string root)
    {
        using var repo = new Repository(root);
        // Backslashes become forward slashes, so keys have the same form that Restore and the
        // discard methods pass back in.
        return repo.Diff.Compare<TreeChanges>(ForkPoint(repo)?.Tree, DiffTargets.Index | DiffTargets.WorkingDirectory)
            .ToDictionary(c => c.Path.Replace('\\', '/'), c => ToDiffType(c.Status));
    }

    /// <summary>
    /// A null path filter means the diff covers the whole working tree.
    /// </summary>
    public GetDiffsResponseDto GetDiff(string root) => Diffs(root, null);

    /// <summary>
    /// An empty list returns an empty response at once and never reaches Compare.
    /// </summary>
    public GetDiffsResponseDto GetUnifiedDiffsForFiles(string root, List<string> paths)
        => paths.Count == 0 ? new GetDiffsResponseDto() : Diffs(root, paths);

    private static GetDiffsResponseDto Diffs(string root, List<string>? paths)
    {
        using var repo = new Repository(root);
        // Uses the same fork point and targets as GetChangedFileMap, so both report the same
        // files. Each patch entry carries one file's unified diff text.
        var patch = repo.Diff.Compare<Patch>(ForkPoint(repo)?.Tree, DiffTargets.Index | DiffTargets.WorkingDirectory, paths);
        return new GetDiffsResponseDto
        {
            FileDiffs = patch.Select(e => new FileDiffDto
            {
                RelativePath = e.Path.Replace('\\', '/'),
                DiffType = ToDiffType(e.Status),
                UnifiedDiff = e.Patch
            }).ToList()
        };
    }

    /// <summary>Clones into localPath; a just-created (empty) repository gets HEAD on main.</summary>
    public void CloneRepository(string url, string localPath, string username, string password)
    {
        var options = new CloneOptions();
        options.FetchOptions.CredentialsProvider = Credentials(username, password);
        Repository.Clone(url, localPath, options);
        using var repo = new Repository(localPath);
        // A null tip means the cloned remote had no commits. HEAD is then rewritten in the .git
        // folder (Info.Path) to point at refs/heads/main, so the first commit creates main.
        if (repo.Head.Tip is null)
        {
            File.WriteAllText(Path.Combine(repo.Info.Path, "HEAD"), "ref: refs/heads/main\n");
        }
    }

    /// <summary>Stages every change; with leaveOutGeneratedConfig the generated config files stay unstaged.</summary>
    public void StageAll(string root, bool leaveOutGeneratedConfig = false)
    {
        using var repo = new Repository(root);
        // With leaveOutGeneratedConfig, only the paths from UncommittedPaths are staged, and that
        // list already excludes the generated config files. Otherwise the "*" pattern stages
        // everything.
        var paths = leaveOutGeneratedConfig ? UncommittedPaths(repo) : new List<string> { "*" };
        // When only config files changed, the list is empty and Stage is skipped.
        if (paths.Count > 0) Commands.Stage(repo, paths);
    }

    /// <summary>Commits the index; returns the new commit's SHA, or null when nothing was staged.</summary>
    public string? Commit(string root, string message, string authorName, string authorEmail)
    {
        using var repo = new Repository(root);
        var signature = new Signature(authorName, authorEmail, DateTimeOffset.Now);
        try
        {
            // The same signature is used as author and committer. Commit throws
            // EmptyCommitException when the index matches HEAD, and that case becomes a null
            // return.
            return repo.Commit(message, signature, signature).Sha;
        }
        catch (EmptyCommitException)
        {
            return null;
        }
    }

    /// <summary>Pushes the local branch to origin and tracks it. Throws when rejected.</summary>
    public LocalGitOperationResultDto Push(string root, string branch, string username, string password, bool forceLease = false)
    {
        using var repo = new Repository(root);
        var remote = repo.Network.Remotes["origin"];
        var credentials = Credentials(username, password);
        // Set by the OnPushStatusError callback, which runs during Push for a ref the remote
        // refuses.
        string? error = null;
        // The refspec maps the local branch to the same name on the remote. It has no leading '+',
        // so the push is not forced.
        repo.Network.Push(remote, $"refs/heads/{branch}:refs/heads/{branch}",
            new PushOptions { CredentialsProvider = credentials, OnPushStatusError = e => error = e.Message });
        if (error != null)
        {
            throw new InvalidOperationException($"Push of '{branch}' was rejected: {error}");
        }
        // The upstream is set only after a successful push, so later fast-forwards can find
        // origin/branch.
        repo.Branches.Update(repo.Branches[branch], b => b.Remote = remote.Name, b => b.UpstreamBranch = $"refs/heads/{branch}");
        // Returns the SHA of the branch tip that was pushed.
        return Ok($"Pushed {branch}.", repo.Branches[branch].Tip?.Sha);
    }

    public string GetCurrentBranch(string root)
    {
        using var repo = new Repository(root);
        return repo.Head.FriendlyName;
    }

    public void Fetch(string root, string username, string? password, string remoteName = "origin")
    {
        using var repo = new Repository(root);
        var remote = repo.Network.Remotes[remoteName];
        // Uses the remote's configured refspecs, so its remote-tracking branches are refreshed.
        // The trailing null is the reflog message.
        Commands.Fetch(repo, remote.Name, remote.FetchRefSpecs.Select(r => r.Specification),
            new FetchOptions { CredentialsProvider = Credentials(username, password) }, null);
    }

    /// <summary>Opens (checks out) a branch that exists locally or on origin.</summary>
    public LocalGitOperationResultDto OpenBranchResult(string root, string branch, string? username, string password, string operationLabel)
        => OpenBranch(root, branch, username, password, operationLabel, "origin", createIfMissing: false);

    /// <summary>
    /// Switches to branch: the local branch, else one tracking origin/branch, else (createIfMissing) a
    /// new branch from the latest main, pushed at once. Uncommitted work (other than the generated config
    /// files, which are put back to HEAD) blocks the switch. Afterwards the branch is fast-forwarded to
    /// origin when it is behind and clean.
    /// </summary>
    public LocalGitOperationResultDto OpenBranch(string root, string branch, string? username, string? password,
        string operationLabel, string remoteName, bool createIfMissing)
    {
        try
        {
            // Fetches only when a password is given. Otherwise the switch works from the
            // remote-tracking refs of the last fetch.
            if (!string.IsNullOrEmpty(password))
            {
                Fetch(root, username ?? "", password, remoteName);
            }

            using var repo = new Repository(root);
            var current = repo.Head.FriendlyName;
            // Collected before any switch and reused in the fast-forward call below as the clean
            // flag.
            var uncommitted = UncommittedPaths(repo);
            // When the branch is already checked out, the switch is skipped and only the
            // fast-forward runs.
            if (current != branch)
            {
                if (uncommitted.Count > 0)
                {
                    return new LocalGitOperationResultDto
                    {
                        Success = false,
                        Kind = LocalGitOperationResultKind.UncommittedChangesPresent,
                        UserMessage = $"{operationLabel}: branch '{current}' has uncommitted changes ({string.Join(", ", uncommitted.Take(5))}); " +
                                      $"save or undo them before switching to '{branch}'."
                    };
                }
                // UncommittedPaths ignored the generated config files, so their edits are forced
                // back to HEAD here, before checkout.
                RestoreGeneratedConfigFiles(repo);

                var local = repo.Branches[branch];
                var tracked = repo.Branches[$"{remoteName}/{branch}"];
                // The branch exists only on the remote: a local branch is created at the remote
                // tip and set to track it.
                if (local == null && tracked != null)
                {
                    local = repo.Branches.Add(branch, tracked.Tip);
                    repo.Branches.Update(local, b => b.Remote = remoteName, b => b.UpstreamBranch = $"refs/heads/{branch}");
                }
                var created = false;
                if (local == null)
                {
                    if (!createIfMissing)
                    {
                        return Failed($"{operationLabel}: branch '{branch}' exists neither locally nor on {remoteName}.");
                    }
                    // Base for a new branch: remote main, else local main, else the current HEAD.
                    // Example: a repository with local main but no origin/main branches from the
                    // local main tip.
                    var from = repo.Branches[$"{remoteName}/main"]?.Tip ?? repo.Branches["main"]?.Tip ?? repo.Head.Tip;
                    if (from == null)
                    {
                        return Failed($"{operationLabel}: the repository has no commit to branch '{branch}' from.");
                    }
                    local = repo.Branches.Add(branch, from);
                    created = true;
                }
                Commands.Checkout(repo, local);
                // A new branch is pushed at once only when credentials exist. A rejected push
                // throws InvalidOperationException, which neither catch below handles.
                if (created && !string.IsNullOrEmpty(password))
                {
                    Push(root, branch, username ?? "", password);
                }
            }

            // Gets the clean flag from the status taken before the switch.
            FastForwardToRemote(repo, branch, remoteName, uncommitted.Count == 0);
            return Ok($"{operationLabel}: '{branch}' is checked out.", repo.Head.Tip?.Sha);
        }
        catch (CheckoutConflictException ex)
        {
            return new LocalGitOperationResultDto
            {
                Success = false,
                Kind = LocalGitOperationResultKind.HandledFailure,
                UserMessage = $"{operationLabel}: files in the working folder block switching to '{branch}'.",
                Failure = new LocalGitFailureDto { FailureKind = LocalGitFailureKind.UntrackedFilesBlocking, UserGuidance = "Move or delete the files that block the switch.", DiagnosticDetails = ex.Message }
            };
        }
        catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            return new LocalGitOperationResultDto
            {
                Success = false,
                Kind = LocalGitOperationResultKind.HandledFailure,
                UserMessage = $"{operationLabel}: {ex.Message}",
                Failure = new LocalGitFailureDto { FailureKind = LocalGitFailureKind.FileLockOrAccessDenied, UserGuidance = "Close programs using the project folder and try again.", DiagnosticDetails = ex.ToString() }
            };
        }
    }

    /// <summary>
    /// Merges remoteName/main into the checked-out branch. On conflicts the merge is undone and the
    /// conflicting files are reported (Kind = Conflict); nothing is left half-merged.
    /// </summary>
    public LocalGitOperationResultDto MergeMainIntoCurrentBranch(string root, string authorName, string authorEmail, string remoteName = "origin")
    {
        using var repo = new Repository(root);
        // Prefers the remote-tracking main over the local main.
        var main = repo.Branches[$"{remoteName}/main"]?.Tip ?? repo.Branches["main"]?.Tip;
        if (main == null)
        {
            return Ok("No main branch to merge.", repo.Head.Tip?.Sha);
        }
        // The pre-merge tip is kept so that a conflicting merge can be reset to it.
        var head = repo.Head.Tip;
        var signature = new Signature(authorName, authorEmail, DateTimeOffset.Now);
        // CommitOnSuccess creates the merge commit when the merge needs one.
        var result = repo.Merge(main, signature, new MergeOptions { CommitOnSuccess = true });
        // Up-to-date, fast-forward and non-fast-forward merges all count as success here.
        if (result.Status != MergeStatus.Conflicts)
        {
            return Ok($"Merged main into '{repo.Head.FriendlyName}'.", repo.Head.Tip?.Sha);
        }

        // Read before the reset, because the reset clears the index conflicts. Stage 1 is the
        // ancestor, 2 is ours and 3 is theirs. With no ancestor the conflict is BothAdded, with
        // one side missing it is DeletedOnOneSide, and otherwise BothModified.
        var files = repo.Index.Conflicts.Select(c => new LocalGitConflictFileDto
        {
            Path = (c.Ours ?? c.Theirs ?? c.Ancestor).Path.Replace('\\', '/'),
            ConflictType = c.Ancestor == null ? "BothAdded" : c.Ours == null || c.Theirs == null ? "DeletedOnOneSide" : "BothModified",
            HasStage1 = c.Ancestor != null,
            HasStage2 = c.Ours != null,
            HasStage3 = c.Theirs != null
        }).ToList();
        // A hard reset puts the index and working tree back to the pre-merge commit, which also
        // drops any uncommitted changes that were there.
        repo.Reset(ResetMode.Hard, head);
        return new LocalGitOperationResultDto
        {
            Success = false,
            Kind = LocalGitOperationResultKind.Conflict,
            UserMessage = $"Merging main into '{repo.Head.FriendlyName}' conflicts in {string.Join(", ", files.Select(f => f.Path))}; the merge was undone.",
            Conflict = new LocalGitConflictReportDto
            {
                Operation = "merge",
                Kind = LocalGitConflictKind.MergeInProgress,
                BranchName = repo.Head.FriendlyName,
                MergeTarget = $"{remoteName}/main",
                Files = files
            }
        };
    }

    public void DiscardFileChangesBackToForkPointFromMain(string root, string relPath)
    {
        using var repo = new Repository(root);
        // Rewrites one path to its fork-point content, or removes it if the fork point lacks it.
        Restore(repo, ForkPoint(repo), relPath);
    }

    public void DiscardAllChangesBackToForkPointFromMain(string root)
    {
        // Reads the changed paths first. GetChangedFileMap opens and disposes its own repository
        // before this one is opened.
        var changed = GetChangedFileMap(root).Keys;
        using var repo = new Repository(root);
        var fork = ForkPoint(repo);
        foreach (var path in changed)
        {
            Restore(repo, fork, path);
        }
    }

    /// <summary>Puts the file back as it is in commit (deleted when the commit does not have it), in the index too.</summary>
    private static void Restore(Repository repo, Commit? commit, string relPath)
    {
        var fullPath = Path.Combine(repo.Info.WorkingDirectory, relPath);
        // Only a blob entry counts as a file in the commit. A null commit, a missing path or a
        // directory entry takes the delete branch.
        if (commit?[relPath.Replace('\\', '/')]?.Target is Blob blob)
        {
            // Recreates parent folders for a file that was deleted together with its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            using var content = blob.GetContentStream();
            // File.Create truncates an existing file before the blob content is copied into it.
            using var file = File.Create(fullPath);
            content.CopyTo(file);
        }
        else if (File.Exists(fullPath))
        {
            File.Delete(fullPath);
        }
        // Staging makes the index match the restored content, or records the removal.
        Commands.Stage(repo, relPath);
    }

    private static Commit? ForkPoint(Repository repo)
    {
        var head = repo.Head.Tip;
        // Always looks at "origin", even when other methods use a different remote name.
        var main = repo.Branches["origin/main"]?.Tip ?? repo.Branches["main"]?.Tip;
        // Example: a feature branch made three commits after leaving main, and main moved on by
        // two. The merge base is the commit it branched from, so only the feature work shows as
        // changed. With no HEAD, no main or no common ancestor, the result falls back to HEAD.
        return head == null || main == null ? head : repo.ObjectDatabase.FindMergeBase(head, main) ?? head;
    }

    private static void FastForwardToRemote(Repository repo, string branch, string remoteName, bool clean)
    {
        var tracked = repo.Branches[$"{remoteName}/{branch}"]?.Tip;
        var head = repo.Head.Tip;
        // Skips when the tree is dirty, when there is no tracking ref or HEAD, when both are the
        // same commit, or when HEAD is not an ancestor of the remote tip. Example: HEAD at A and
        // origin at A→B→C give merge base A, equal to HEAD, so it fast-forwards to C.
        if (!clean || tracked == null || head == null || tracked.Sha == head.Sha ||
            repo.ObjectDatabase.FindMergeBase(head, tracked)?.Sha != head.Sha)
        {
            return;
        }
        // The API needs a signature, but FastForwardOnly only moves the branch and creates no
        // commit.
        repo.Merge(tracked, new Signature("git", "git@localhost", DateTimeOffset.Now),
            new MergeOptions { FastForwardStrategy = FastForwardStrategy.FastForwardOnly });
    }

    /// <summary>Uncommitted changes against HEAD, leaving out the generated config files.</summary>
    private static List<string> UncommittedPaths(Repository repo)
        => repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true, RecurseUntrackedDirs = true })
            .Where(e => e.State != FileStatus.Ignored && e.State != FileStatus.Unaltered && !IsGeneratedConfigFile(e.FilePath))
            .Select(e => e.FilePath.Replace('\\', '/'))
            .ToList();

    /// <summary>The overlay writes project config into these files; they are rewritten after each switch.</summary>
    private static void RestoreGeneratedConfigFiles(Repository repo)
    {
        // Untracked files are excluded, so a generated config file missing from HEAD is left
        // alone. Only tracked files that differ are forced back to HEAD.
        var paths = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = false })
            .Where(e => e.State != FileStatus.Unaltered && IsGeneratedConfigFile(e.FilePath))
            .Select(e => e.FilePath)
            .ToList();
        if (paths.Count > 0)
        {
            repo.CheckoutPaths(repo.Head.FriendlyName, paths, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });
        }
    }

    private static bool IsGeneratedConfigFile(string relativePath)
    {
        // The match is case-insensitive and slash-normalised. Example:
        // "Services/Api/appsettings.Development.json" gives file name
        // "appsettings.development.json", which matches. "react-app/.env.local" does not match.
        var lower = relativePath.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        var fileName = Path.GetFileName(lower);
        return lower == ".env" || lower == "react-app/.env" ||
               (lower.StartsWith("services/") && fileName.StartsWith("appsettings") && fileName.EndsWith(".json"));
    }

    private static CredentialsHandler? Credentials(string username, string? password)
        => string.IsNullOrEmpty(password) ? null : (_, _, _) => new UsernamePasswordCredentials { Username = username, Password = password };

    /// <summary>
    /// Untracked and Copied count as Added. Modified and every other kind fall through to Updated.
    /// </summary>
    private static DiffType ToDiffType(ChangeKind kind) => kind switch
    {
        ChangeKind.Added or ChangeKind.Untracked or ChangeKind.Copied => DiffType.Added,
        ChangeKind.Deleted => DiffType.Deleted,
        ChangeKind.Renamed => DiffType.Renamed,
        _ => DiffType.Updated
    };

    private static LocalGitOperationResultDto Ok(string message, string? sha)
        => new() { Success = true, Kind = LocalGitOperationResultKind.Success, UserMessage = message, CommitSha = sha };

    /// <summary>
    /// Failed results carry no commit SHA and no Failure details.
    /// </summary>
    private static LocalGitOperationResultDto Failed(string message)
        => new() { Success = false, Kind = LocalGitOperationResultKind.HandledFailure, UserMessage = message };
}
