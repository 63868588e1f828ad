/*
 * TestProjects reproduces the front end's path to a project: sign up a fresh user, sign in, look
 * up that user's workspace in the fixture's cloud state, then call CreateLocalProject. It also
 * reads the bare repository path and runs git. ProjectsTests uses it to create one project per
 * test and then checks each LocalProjectManager job by running git against the local clone under
 * ProjectsRoot and against the bare repository on the host. Cloud state is read only under
 * Cloud.Lock because other tests in the App collection touch the same fixture.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Versions;
using StandIn;

namespace App.Local.Tests;

/// <summary>Creates a project the way the front end does: a new user signs up and signs in, then CreateLocalProject.</summary>
public static class TestProjects
{
    /// <summary>
    /// Answers the token, user id, project id, the project name as the server returned it (the
    /// folder name, not the requested display name) and the local clone path, which is ProjectsRoot
    /// combined with that returned name.
    /// </summary>
    public static async Task<(string Token, Guid UserId, Guid ProjectId, string Name, string Root)> CreateAsync(AppFixture fixture, string name, bool desktop = false)
    {
        // A new GUID in every address gives each call its own user, so tests running in parallel
        // never sign in as the same account.
        var email = $"u{Guid.NewGuid():N}@example.com";
        var signUp = await fixture.CallAsync<OperationResultDto>("LocalUserManager", "NewUserSignUp", new NewUserSignUpRequestDto { Email = email, Name = "Lin" });
        Assert.True(signUp.Success, signUp.Message);
        var token = await fixture.SignInAsync(email);
        Guid userId, workspaceId;
        lock (fixture.Cloud.Lock)
        {
            // Single throws unless exactly one user has this email and exactly one workspace is
            // owned by that user, so sign-up must have created exactly one workspace.
            userId = fixture.Cloud.Users.Values.Single(u => u.Email == email).Id;
            workspaceId = fixture.Cloud.WorkspaceOwners.Single(w => w.Value == userId).Key;
        }
        var created = await fixture.CallAsync<CreateProjectResponseDto>("LocalProjectManager", "CreateLocalProject",
            new CreateLocalProjectRequestDto { ProjectName = name, WorkspaceId = workspaceId, ProjectDescription = "A test project", CreateDesktopElectronProject = desktop }, token);
        Assert.True(created.Success, created.Message ?? created.ErrorMessage);
        return (token, userId, created.Project!.Id, created.Project.Name, Path.Combine(fixture.ProjectsRoot, created.Project.Name));
    }

    /// <summary>The project's bare repository on the git host.</summary>
    public static string BareRepo(AppFixture fixture, Guid projectId)
    {
        lock (fixture.Cloud.Lock)
        {
            var project = fixture.Cloud.ProjectStore[projectId];
            // Returns the path that GitHost.RepoPath builds from the owner and repository name
            // stored on the cloud project record.
            return GitHost.RepoPath(project.GiteaRepoOwner, project.GiteaRepoName);
        }
    }

    /// <summary>
    /// Runs git with each argument added to ArgumentList, so arguments containing spaces need no
    /// quoting. Stderr is appended after stdout and the exit code is not read, so a failed command
    /// shows up only as its error text in the returned string.
    /// </summary>
    public static string Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        // WaitForExit comes after both streams are read to the end, so the process has already
        // closed its output by the time it is awaited.
        process.WaitForExit();
        return output.Trim();
    }
}

/// <summary>The project jobs of LocalProjectManager: create, overview, version branch, latest main, delete.</summary>
[Collection("App")]
public class ProjectsTests(AppFixture fixture)
{
    private const string Manager = "LocalProjectManager";
    private static readonly Localizer English = new(LanguagePreference.English);

    private static string Git(string dir, params string[] args) => TestProjects.Git(dir, args);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CreateLocalProject_PushesTheStarterKitToMainAndRecordsTheProject(bool desktop)
    {
        // One project per test with a distinct name, so the folders under ProjectsRoot do not
        // clash.
        var p = await TestProjects.CreateAsync(fixture, desktop ? "My Desktop App" : "My Web App", desktop);

        // The returned name is the requested one in lower case with spaces turned into hyphens, so
        // "My Web App" becomes my-web-app.
        Assert.Equal(desktop ? "my-desktop-app" : "my-web-app", p.Name);
        var bare = TestProjects.BareRepo(fixture, p.ProjectId);
        Assert.Equal("Initial StarterKit commit", Git(bare, "log", "-1", "--format=%s", "main"));
        // Reads package.json straight from main in the bare repository, so this checks what was
        // pushed rather than the working tree.
        var package = JsonNode.Parse(Git(bare, "show", "main:react-app/package.json"))!;
        Assert.Equal(p.Name, (string?)package["name"]);
        Assert.Equal("A test project", (string?)package["description"]);
        // productName is set to the project name only for the desktop kit; for the web kit the
        // property must be absent, which reads back as null.
        Assert.Equal(desktop ? p.Name : null, (string?)package["productName"]);
        Assert.Contains("Services/App.Api/App.Api.csproj", Git(bare, "ls-tree", "-r", "--name-only", "main"));
        // site.webmanifest is read from the local clone, so the name has to be written into the
        // working tree as well.
        Assert.Equal(p.Name, (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(p.Root, "react-app", "public", "site.webmanifest")))!["name"]);
        // After creation the clone must be left on main.
        Assert.Equal("main", Git(p.Root, "rev-parse", "--abbrev-ref", "HEAD"));
        // The cloud record must carry the desktop flag that was requested.
        lock (fixture.Cloud.Lock) Assert.Equal(desktop, fixture.Cloud.ProjectStore[p.ProjectId].Flavor.IsDesktopElectron);
    }

    [Fact]
    public async Task CreateLocalProject_FailsForAnEmptyNameOrAnExistingFolder()
    {
        // Creates "Taken Name" first so that its folder exists for the second failing call below.
        var p = await TestProjects.CreateAsync(fixture, "Taken Name");
        Guid workspaceId;
        lock (fixture.Cloud.Lock) workspaceId = fixture.Cloud.WorkspaceOwners.Single(w => w.Value == p.UserId).Key;

        // A name made only of whitespace must fail with the name-required message.
        var empty = await fixture.CallAsync<CreateProjectResponseDto>(Manager, "CreateLocalProject",
            new CreateLocalProjectRequestDto { ProjectName = " ", WorkspaceId = workspaceId }, p.Token);
        // Differs from "Taken Name" only in case; by the naming rule checked above both map to
        // taken-name, so the folder already exists.
        var existing = await fixture.CallAsync<CreateProjectResponseDto>(Manager, "CreateLocalProject",
            new CreateLocalProjectRequestDto { ProjectName = "taken name", WorkspaceId = workspaceId }, p.Token);

        Assert.False(empty.Success);
        Assert.Equal(English.T(LocalStringKey.Common_ProjectNameRequired), empty.Message);
        Assert.False(existing.Success);
        // The already-exists message is formatted with the name exactly as the caller sent it, not
        // with the folder name.
        Assert.Equal(string.Format(English.T(LocalStringKey.Project_LocalProjectAlreadyExists), "taken name"), existing.Message);
        // Only the first project may be recorded in this workspace, which shows that neither
        // failed call wrote a cloud record.
        lock (fixture.Cloud.Lock) Assert.Single(fixture.Cloud.ProjectStore.Values, x => x.WorkspaceId == workspaceId);
    }

    [Fact]
    public async Task GetProjectOverviewByIdAsync_AnswersTheOverviewAndClonesAMissingFolder()
    {
        var p = await TestProjects.CreateAsync(fixture, "Overview App");
        // Removes the local clone so the overview call has to clone it again from the bare
        // repository.
        Directory.Delete(p.Root, true);

        var overview = await fixture.CallAsync<ProjectOverviewDto>(Manager, "GetProjectOverviewByIdAsync", new ProjectIdDto { ProjectId = p.ProjectId }, p.Token);

        Assert.Equal(p.ProjectId, overview.Id);
        Assert.Equal("Overview App", overview.UserFriendlyName);
        // A freshly created project has no workflows yet.
        Assert.Equal(0, overview.WorkflowCount);
        // Services.sln existing and HEAD being the starter commit show that the missing folder was
        // cloned again.
        Assert.True(File.Exists(Path.Combine(p.Root, "Services", "Services.sln")));
        Assert.Equal("Initial StarterKit commit", Git(p.Root, "log", "-1", "--format=%s"));
    }

    [Fact]
    public async Task InitializeVersionAsync_CreatesTheVersionAndOpensItsBranch()
    {
        var p = await TestProjects.CreateAsync(fixture, "Versioned App");

        var result = await fixture.CallAsync<InitializeVersionResponseDto>(Manager, "InitializeVersionAsync", new InitializeVersionRequestDto { ProjectId = p.ProjectId }, p.Token);
        // Calls a second time to check that the call is idempotent: the second call returns the
        // same version id and reports CreatedVersion as false.
        var again = await fixture.CallAsync<InitializeVersionResponseDto>(Manager, "InitializeVersionAsync", new InitializeVersionRequestDto { ProjectId = p.ProjectId }, p.Token);

        Assert.True(result.Success, result.Message);
        Assert.True(result.CreatedVersion);
        // The first version's branch is named version-1, and the call both checks it out locally
        // and pushes it to the bare repository.
        Assert.Equal("version-1", result.Version!.Branch);
        Assert.Equal("version-1", Git(p.Root, "rev-parse", "--abbrev-ref", "HEAD"));
        Assert.Contains("version-1", Git(TestProjects.BareRepo(fixture, p.ProjectId), "branch", "--list", "version-1"));
        Assert.True(again.Success, again.Message);
        Assert.False(again.CreatedVersion);
        Assert.Equal(result.Version.Id, again.Version!.Id);
    }

    [Fact]
    public async Task EnsureVersionBranchAsync_FailsWithoutAVersionAndOpensTheActiveOne()
    {
        var p = await TestProjects.CreateAsync(fixture, "Ensure App");
        // Runs before any version exists, so it must fail and return a null Version.
        var none = await fixture.CallAsync<EnsureVersionBranchResponseDto>(Manager, "EnsureVersionBranchAsync", new EnsureVersionBranchRequestDto { ProjectId = p.ProjectId }, p.Token);
        await fixture.CallAsync<InitializeVersionResponseDto>(Manager, "InitializeVersionAsync", new InitializeVersionRequestDto { ProjectId = p.ProjectId }, p.Token);
        // Moves the clone back to main so the call below has to switch it to the active version's
        // branch.
        Git(p.Root, "checkout", "main");

        var result = await fixture.CallAsync<EnsureVersionBranchResponseDto>(Manager, "EnsureVersionBranchAsync", new EnsureVersionBranchRequestDto { ProjectId = p.ProjectId }, p.Token);

        Assert.False(none.Success);
        Assert.Null(none.Version);
        Assert.True(result.Success, result.Message);
        Assert.Equal("version-1", Git(p.Root, "rev-parse", "--abbrev-ref", "HEAD"));
    }

    [Fact]
    public async Task PrepareLatestMainForRunAsync_ChecksOutMainWithItsLatestCommits()
    {
        var p = await TestProjects.CreateAsync(fixture, "Latest Main App");
        await fixture.CallAsync<InitializeVersionResponseDto>(Manager, "InitializeVersionAsync", new InitializeVersionRequestDto { ProjectId = p.ProjectId }, p.Token);
        // A second clone in a unique folder under TempRoot plays another machine pushing to main,
        // which leaves the project's own main behind the bare repository.
        var other = Path.Combine(fixture.TempRoot, "other-" + Guid.NewGuid().ToString("N"));
        Git(fixture.TempRoot, "clone", "-q", TestProjects.BareRepo(fixture, p.ProjectId), other);
        File.WriteAllText(Path.Combine(other, "NOTES.md"), "pushed elsewhere\n");
        Git(other, "add", "-A");
        // The -c options set the committer identity for this one command, so the commit does not
        // depend on any global git configuration.
        Git(other, "-c", "user.name=Other", "-c", "user.email=other@example.com", "commit", "-qm", "Notes");
        Git(other, "push", "-q", "origin", "main");

        var result = await fixture.CallAsync<PrepareLatestMainForLocalRunResponseDto>(Manager, "PrepareLatestMainForRunAsync", new ProjectIdDto { ProjectId = p.ProjectId }, p.Token);

        Assert.True(result.Success, result.Message);
        Assert.Equal("main", Git(p.Root, "rev-parse", "--abbrev-ref", "HEAD"));
        // NOTES.md exists only in the pushed commit, so finding it shows that main was brought up
        // to date, not just checked out.
        Assert.True(File.Exists(Path.Combine(p.Root, "NOTES.md")));
    }

    [Fact]
    public async Task PrepareLatestMainForRunAsync_BlockedByWorkOnATaskBranchNamesTheTask()
    {
        var p = await TestProjects.CreateAsync(fixture, "Blocked App");
        // Leaves the clone on a task branch with a new untracked file, which is the work that must
        // block the switch to main.
        Git(p.Root, "checkout", "-q", "-b", "add-login20260101000000");
        File.WriteAllText(Path.Combine(p.Root, "react-app", "src", "login.ts"), "export const login = 1;\n");
        Contracts.Dto.Tasks.PlannedTaskDto task;
        lock (fixture.Cloud.Lock)
        {
            // Registers a cloud task whose BranchName matches the checked-out branch, so the
            // failure can point back to that task.
            task = fixture.Cloud.AddTask(p.ProjectId, "Add login", p.UserId);
            task.BranchName = "add-login20260101000000";
        }

        var result = await fixture.CallAsync<PrepareLatestMainForLocalRunResponseDto>(Manager, "PrepareLatestMainForRunAsync", new ProjectIdDto { ProjectId = p.ProjectId }, p.Token);

        Assert.False(result.Success);
        // The blocking file is reported by its repository-relative path with forward slashes.
        Assert.Contains("react-app/src/login.ts", result.Message);
        Assert.Equal("add-login20260101000000", result.CurrentBranchName);
        Assert.Equal(task.Id.ToString(), result.RelatedTaskId);
        // Besides the message, the result names the current branch and the related task id, and
        // asks for the StartTask action.
        Assert.Equal(GitCheckoutBlockedCtaKind.StartTask, result.CtaKind);
        // HEAD must not move when the switch is refused.
        Assert.Equal("add-login20260101000000", Git(p.Root, "rev-parse", "--abbrev-ref", "HEAD"));
    }

    [Fact]
    public async Task DeleteProjectAsync_RemovesFolderRepositoryAndRecordThenReportsItGone()
    {
        var p = await TestProjects.CreateAsync(fixture, "Doomed App");
        // BareRepo looks the project up in ProjectStore, and the delete removes it from there
        // (asserted below), so the path has to be read before the delete.
        var bare = TestProjects.BareRepo(fixture, p.ProjectId);

        var result = await fixture.CallAsync<DeleteProjectResultDto>(Manager, "DeleteProjectAsync", new DeleteProjectRequestDto { ProjectId = p.ProjectId }, p.Token);
        // Deleting a project that is already gone must still report success with LocalFilesDeleted
        // set.
        var again = await fixture.CallAsync<DeleteProjectResultDto>(Manager, "DeleteProjectAsync", new DeleteProjectRequestDto { ProjectId = p.ProjectId }, p.Token);

        Assert.True(result.Success, result.Message);
        Assert.True(result.LocalFilesDeleted);
        Assert.True(result.GiteaRepoDeleted);
        Assert.False(Directory.Exists(p.Root));
        Assert.False(Directory.Exists(bare));
        lock (fixture.Cloud.Lock) Assert.False(fixture.Cloud.ProjectStore.ContainsKey(p.ProjectId));
        Assert.True(again.Success, again.Message);
        Assert.True(again.LocalFilesDeleted);
    }
}
