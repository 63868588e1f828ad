/*
 * Runs LocalTaskManager and AppRunManager against one web project shared by every test in the
 * class. That project is created lazily once and held in static fields. Each task test adds a task
 * to the fixture's cloud state and calls WorkTaskAsync to get a branch from main. It then edits
 * files in the shared clone and calls CompleteTask, or starts the app and reads its NDJSON status
 * stream. Because all of these tests work in one working tree, any test that leaves an edit behind
 * removes it in a finally block. Otherwise later WorkTaskAsync calls would see uncommitted changes
 * or a broken build.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.BuildAndRun;
using Contracts.Dto.Tasks;
using StandIn;
using TaskStatus = Contracts.Domain.Enums.TaskStatus;

namespace App.Local.Tests;

/// <summary>
/// Tasks and runs of the user's project, on one project created from the web starter kit and
/// shared by these tests (creating it, npm install and the first build are slow). Each test starts
/// its own task on a fresh branch from main.
/// </summary>
[Collection("App")]
public class TasksTests(AppFixture fixture)
{
    /// <summary>
    /// A SemaphoreSlim is used rather than lock because the guarded section awaits project
    /// creation. It is static together with _project because xUnit builds a new class instance for
    /// every test.
    /// </summary>
    private static readonly SemaphoreSlim PrepareLock = new(1, 1);
    /// <summary>
    /// Null until the first ProjectAsync call finishes; after that every test gets the same
    /// project.
    /// </summary>
    private static Project? _project;

    /// <summary>
    /// Also keeps the bare repository path, so tests can read main directly from the host.
    /// </summary>
    private record Project(string Token, Guid UserId, Guid ProjectId, string Name, string Root, string BareRepo);

    /// <summary>The shared project: a signed-up user creates it with CreateLocalProject from the web kit.</summary>
    private async Task<Project> ProjectAsync()
    {
        await PrepareLock.WaitAsync();
        try
        {
            // Checked inside the semaphore, so two tests arriving at the same time cannot both
            // create a project.
            if (_project != null) return _project;
            // The first 8 hex characters of a new GUID keep the name unique between runs, giving a
            // name such as tasks followed by those 8 characters.
            var created = await TestProjects.CreateAsync(fixture, "tasks" + Guid.NewGuid().ToString("N")[..8]);
            ProjectFullDto project;
            lock (fixture.Cloud.Lock) project = fixture.Cloud.ProjectStore[created.ProjectId];
            // The id and name are read from the cloud record, and the bare path is built from the
            // owner and repository stored on it.
            return _project = new Project(created.Token, created.UserId, project.Id, project.Name, created.Root,
                GitHost.RepoPath(project.GiteaRepoOwner, project.GiteaRepoName));
        }
        finally
        {
            PrepareLock.Release();
        }
    }

    /// <summary>Adds a task to the cloud and works on it (a new branch from main); answers the result.</summary>
    private async Task<(PlannedTaskDto Task, WorkTaskWithFileTreesResultDto Work)> StartTaskAsync(string name, Guid? assignee = null, List<ConfigDiffDto>? configDiffs = null)
    {
        var p = await ProjectAsync();
        PlannedTaskDto task;
        // The assignee defaults to the project's own user; tests that pass another id get a task
        // that belongs to someone else.
        lock (fixture.Cloud.Lock) task = fixture.Cloud.AddTask(p.ProjectId, name, assignee ?? p.UserId, configDiffs);
        var work = await fixture.CallAsync<WorkTaskWithFileTreesResultDto>("LocalTaskManager", "WorkTaskAsync",
            new TaskRequestDto { ProjectId = p.ProjectId, TaskId = task.Id }, p.Token);
        return (task, work);
    }

    private async Task<TaskCompletionResultDto> CompleteAsync(Guid taskId)
    {
        var p = await ProjectAsync();
        return await fixture.CallAsync<TaskCompletionResultDto>("LocalTaskManager", "CompleteTask",
            new TaskRequestDto { ProjectId = p.ProjectId, TaskId = taskId }, p.Token);
    }

    /// <summary>
    /// Unlike TestProjects.Git, this takes one command-line string, which ProcessStartInfo splits
    /// on spaces, so an argument containing spaces would need quoting. Stderr is appended after
    /// stdout and the exit code is not read.
    /// </summary>
    private static string Git(string dir, string args)
    {
        var psi = new ProcessStartInfo("git", args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        using var proc = Process.Start(psi)!;
        var output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        return output.Trim();
    }

    /// <summary>
    /// Flattens a file tree depth-first, listing each directory's own changed files before those of
    /// its children; a tree with no changed files yields an empty sequence.
    /// </summary>
    private static IEnumerable<FileTreeFileDto> Files(FileTreeDirectoryDto dir) =>
        dir.ChangedFiles.Concat(dir.Children.SelectMany(Files));

    [Fact]
    public async Task WorkTask_OpensTaskBranchLinksThreadAndAnswersTrees()
    {
        var p = await ProjectAsync();

        var (task, work) = await StartTaskAsync("Add greeting");

        Assert.True(work.Success, work.Message);
        Assert.True(work.NewThread);
        var branch = Git(p.Root, "rev-parse --abbrev-ref HEAD");
        // Only the prefix derived from the task name is checked, ignoring case; whatever follows
        // it in the branch name is not asserted.
        Assert.StartsWith("add-greeting", branch, StringComparison.OrdinalIgnoreCase);
        lock (fixture.Cloud.Lock)
        {
            Assert.Equal(branch, task.BranchName);
            Assert.Equal(TaskStatus.InProgress, task.Status);
            Assert.Contains(task.ImplementationThreads, t => t.ThreadId == work.ThreadId);
            // Starting work also records the project in ClearedPlanningThreads.
            Assert.Contains(p.ProjectId, fixture.Cloud.ClearedPlanningThreads);
        }
        // The physical tree must list the starter kit's front-end entry file by its
        // repository-relative path.
        Assert.Contains(Files(work.PhysicalFileTree!), f => f.FilePath == "react-app/src/main.tsx");
        // Single throws unless the architecture tree has exactly one top-level child named Api.
        var api = work.ArchitectureModelFileTree!.Children.Single(d => d.Name == "Api");
        Assert.Contains(Files(api), f => f.FilePath == "Services/App.Api/Managers/HealthManager.cs");
    }

    [Fact]
    public async Task WorkTask_ImplementableTaskOfAnotherUserIsRefused()
    {
        var p = await ProjectAsync();
        PlannedTaskDto task;
        // A random assignee makes the task belong to a user who does not exist in the project.
        lock (fixture.Cloud.Lock) task = fixture.Cloud.AddTask(p.ProjectId, "Their task", Guid.NewGuid());

        var work = await fixture.CallAsync<WorkTaskWithFileTreesResultDto>("LocalTaskManager", "WorkTaskAsync",
            new TaskRequestDto { ProjectId = p.ProjectId, TaskId = task.Id }, p.Token);

        Assert.False(work.Success);
        Assert.Equal(new Localizer(LanguagePreference.English).T(LocalStringKey.Task_AssignedToAnotherUser), work.Message);
        // A null BranchName shows that the refusal came before any branch was created for the
        // task.
        lock (fixture.Cloud.Lock) Assert.Null(task.BranchName);
    }

    [Fact]
    public async Task WorkTask_UncommittedChangesBlockTheSwitch()
    {
        var p = await ProjectAsync();
        // The first task leaves the clone on its branch, so the scratch file below counts as
        // uncommitted work there.
        var (_, first) = await StartTaskAsync("First task");
        Assert.True(first.Success, first.Message);
        // An untracked new file is enough to block the switch to the second task's branch.
        var scratch = Path.Combine(p.Root, "react-app", "src", "scratch.ts");
        File.WriteAllText(scratch, "export const scratch = 1;\n");
        try
        {
            var (_, second) = await StartTaskAsync("Second task");

            Assert.False(second.Success);
            Assert.Equal(LocalGitOperationResultKind.UncommittedChangesPresent, second.GitOperation!.Kind);
        }
        finally
        {
            // Deleted in finally so the shared clone is clean again for the tests that follow.
            File.Delete(scratch);
        }
    }

    [Fact]
    public async Task BeginTaskCompletionReview_AppendsTheReviewPromptToTheThread()
    {
        var p = await ProjectAsync();
        var (task, work) = await StartTaskAsync("Review me");

        var result = await fixture.CallAsync<OperationResultDto>("LocalTaskManager", "BeginTaskCompletionReview",
            new BeginTaskCompletionReviewRequestDto { ProjectId = p.ProjectId.ToString(), TaskId = task.Id.ToString(), ThreadId = work.ThreadId.ToString() }, p.Token);

        Assert.True(result.Success, result.Message);
        lock (fixture.Cloud.Lock)
        {
            // The thread must hold exactly one message after the call; it is serialized so the
            // test can search it for the tool name StoreTaskCompletionReport.
            var message = JsonSerializer.Serialize(Assert.Single(fixture.Cloud.Threads[work.ThreadId]));
            Assert.Contains("StoreTaskCompletionReport", message);
        }
    }

    [Fact]
    public async Task CompleteTask_CommitsBuildsAndMergesIntoMainWithoutTheGeneratedConfig()
    {
        var p = await ProjectAsync();
        // A config diff that updates AppName, so that WorkTaskAsync writes the value into the back
        // end's appsettings.json.
        var diffs = new List<ConfigDiffDto>
        {
            new() { Operation = ConfigDiffOperation.Update, Value = new ConfigValueDto("AppName", ConfigType.BackEnd, "From Task Six", false) }
        };
        var (task, work) = await StartTaskAsync("Add about text", configDiffs: diffs);
        Assert.True(work.Success, work.Message);
        Assert.Contains("From Task Six", File.ReadAllText(Path.Combine(p.Root, "Services", "App.Api", "appsettings.json")));
        // A new front-end file is the code change that CompleteTask has to commit and merge.
        File.WriteAllText(Path.Combine(p.Root, "react-app", "src", "about.ts"), "export const about: string = 'About';\n");

        var result = await CompleteAsync(task.Id);

        Assert.True(result.Success, result.Message);
        Assert.True(result.BackendBuild!.Succeeded);
        Assert.True(result.FrontendBuild!.Succeeded);
        // Reading from the bare repository's main shows the change was merged and pushed, not only
        // committed on the task branch.
        Assert.Contains("About", Git(p.BareRepo, "show main:react-app/src/about.ts"));
        // The config value written by WorkTaskAsync must not reach main, so the generated settings
        // are kept out of the merge.
        Assert.DoesNotContain("From Task Six", Git(p.BareRepo, "show main:Services/App.Api/appsettings.json"));
        lock (fixture.Cloud.Lock) Assert.Equal(TaskStatus.Complete, task.Status);
    }

    [Fact]
    public async Task CompleteTask_FailingBackendBuildAnswersItsErrors()
    {
        var p = await ProjectAsync();
        var (task, work) = await StartTaskAsync("Break the build");
        Assert.True(work.Success, work.Message);
        // Appending text that is not C# makes the back-end build fail.
        File.AppendAllText(Path.Combine(p.Root, "Services", "App.Api", "Managers", "HealthManager.cs"), "\nnot csharp\n");

        var result = await CompleteAsync(task.Id);

        Assert.False(result.Success);
        Assert.False(result.BackendBuild!.Succeeded);
        // Build errors carry repository-relative paths with forward slashes and compiler codes
        // that begin with CS.
        Assert.Contains(result.BackendBuild.Errors, e => e.FilePath == "Services/App.Api/Managers/HealthManager.cs" && e.ErrorCode.StartsWith("CS"));
        // A null CommitSha shows that nothing was committed when the build failed, and the task
        // stays InProgress.
        Assert.Null(result.CommitSha);
        lock (fixture.Cloud.Lock) Assert.Equal(TaskStatus.InProgress, task.Status);
    }

    [Fact]
    public async Task CompleteTask_ConfigOnlyChangesCompleteWithoutMerge()
    {
        // A task whose only change is an added config value, with no file edits.
        var diffs = new List<ConfigDiffDto>
        {
            new() { Operation = ConfigDiffOperation.Add, Value = new ConfigValueDto("GREETING", ConfigType.BackEnd, "hello", false) }
        };
        var (task, work) = await StartTaskAsync("Set greeting", configDiffs: diffs);
        Assert.True(work.Success, work.Message);

        var result = await CompleteAsync(task.Id);

        Assert.True(result.Success, result.Message);
        // Success with a null CommitSha: the task completes without any commit or merge.
        Assert.Null(result.CommitSha);
        lock (fixture.Cloud.Lock) Assert.Equal(TaskStatus.Complete, task.Status);
    }

    [Fact]
    public async Task CompleteTask_NoCloudReplyIsAFailure()
    {
        var p = await ProjectAsync();
        var (task, work) = await StartTaskAsync("Unanswered");
        Assert.True(work.Success, work.Message);
        File.WriteAllText(Path.Combine(p.Root, "react-app", "src", "unanswered.ts"), "export const unanswered: number = 1;\n");
        // An entry in NullAnswers makes the fixture's cloud side return no result for this route;
        // it is removed in finally so later completions get a reply again.
        lock (fixture.Cloud.Lock) fixture.Cloud.NullAnswers.Add("TaskManager/CompleteTask");
        TaskCompletionResultDto result;
        try
        {
            result = await CompleteAsync(task.Id);
        }
        finally
        {
            lock (fixture.Cloud.Lock) fixture.Cloud.NullAnswers.Remove("TaskManager/CompleteTask");
        }

        Assert.False(result.Success);
        // Without a cloud reply the call fails and the task is not marked Complete.
        lock (fixture.Cloud.Lock) Assert.Equal(TaskStatus.InProgress, task.Status);
    }

    [Fact]
    public async Task CompleteTask_UserNotAssignedIsRefused()
    {
        var p = await ProjectAsync();
        PlannedTaskDto task;
        lock (fixture.Cloud.Lock)
        {
            // The task belongs to a random user and already has a branch name, so the only reason
            // for refusal is the assignment.
            task = fixture.Cloud.AddTask(p.ProjectId, "Someone else's", Guid.NewGuid(),
                [new() { Operation = ConfigDiffOperation.Add, Value = new ConfigValueDto("GREETING", ConfigType.BackEnd, "hello", false) }]);
            task.BranchName = "someone-elses";
        }

        var result = await CompleteAsync(task.Id);

        Assert.False(result.Success);
        Assert.Equal(new Localizer(LanguagePreference.English).T(LocalStringKey.Task_UserNotAssignedCannotComplete), result.Message);
        lock (fixture.Cloud.Lock) Assert.NotEqual(TaskStatus.Complete, task.Status);
    }

    [Fact]
    public async Task StartFrontendNpmInstallInBackground_InstallsTheReactAppPackages()
    {
        // Uses its own project, so the install is watched on a fresh clone rather than the shared
        // one.
        var p = await TestProjects.CreateAsync(fixture, "npm" + Guid.NewGuid().ToString("N")[..8]);
        var reactApp = Path.Combine(p.Root, "react-app");

        await fixture.CallAsync<OperationResultDto>("AppRunManager", "StartFrontendNpmInstallInBackgroundAsync",
            new ProjectNameIdDto { ProjectName = p.Name }, p.Token);

        var vite = Path.Combine(reactApp, "node_modules", "vite", "package.json");
        // The call returns before the install finishes, so the test polls every 500 ms, up to 600
        // times (about five minutes), for vite's package.json to appear.
        for (var i = 0; i < 600 && !File.Exists(vite); i++) await Task.Delay(500);
        Assert.True(File.Exists(vite));
    }

    /// <summary>Starts the run and reads its NDJSON stream until <paramref name="until"/> holds; the stream keeps running.</summary>
    private async Task<(HttpResponseMessage Response, StreamReader Reader, AppRunStatusDto Status)> RunUntilAsync(Func<AppRunStatusDto, bool> until)
    {
        var p = await ProjectAsync();
        // The run request sets ContinueAfterDevCertificateWarning, so a missing development
        // certificate does not stop the run from starting.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/AppRunManager/RunAndStreamStatusAsync")
        {
            Content = JsonContent.Create(new StartAppRunRequestDto { ProjectName = p.Name, ProjectId = p.ProjectId, ContinueAfterDevCertificateWarning = true }, options: JsonDefaults.Options)
        };
        // ResponseHeadersRead makes SendAsync return once the headers arrive, so the body can be
        // read line by line while the run goes on; the default would wait for the whole stream.
        var response = await fixture.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("application/x-ndjson", response.Content.Headers.ContentType?.MediaType);
        var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        // Each line read is bounded by four minutes in total; if no matching state arrives in
        // time, ReadLineAsync throws OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        AppRunStatusDto? status = null;
        // Each line is one JSON status; ReadLineAsync returns null at the end of the stream, which
        // ends the loop.
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
        {
            status = JsonSerializer.Deserialize<AppRunStatusDto>(line, JsonDefaults.Options)!;
            // Returns with the response and reader still open; the caller must hand them to
            // TurnOffAsync.
            if (until(status)) return (response, reader, status);
        }
        // If the stream ended without sending any line, the serialized status in the message is
        // null.
        throw new Xunit.Sdk.XunitException("The status stream ended before the awaited state: " + JsonSerializer.Serialize(status));
    }

    /// <summary>
    /// Asks AppRunManager to turn the app off, then reads the open stream to its end before
    /// disposing it, so it waits until the server has closed the status stream.
    /// </summary>
    private async Task TurnOffAsync(HttpResponseMessage response, StreamReader reader)
    {
        (await fixture.PostAsync("AppRunManager", "TurnOffAsync")).EnsureSuccessStatusCode();
        await reader.ReadToEndAsync();
        reader.Dispose();
        response.Dispose();
    }

    [Fact]
    public async Task RunAndStreamStatus_RunsBackendAndFrontendUntilTurnedOff()
    {
        var p = await ProjectAsync();
        var (response, reader, running) = await RunUntilAsync(s => s.Overall == AppOverallState.Running);
        try
        {
            Assert.StartsWith("https://localhost:", running.BackendUrl);
            Assert.StartsWith("http://localhost:", running.FrontendUrl);
            // The running status must list exactly two checklist entries.
            Assert.Equal(2, running.Checklist.Count);
            var status = await fixture.CallAsync<AppRunStatusDto>("AppRunManager", "GetStatusAsync", new GetAppRunStatusRequestDto { ProjectName = p.Name });
            Assert.True(status.IsOn);
            Assert.Equal(SubsystemState.Running, status.Frontend.State);
        }
        finally
        {
            // In finally so the app is turned off even when an assertion fails, leaving the run
            // free for the next test.
            await TurnOffAsync(response, reader);
        }

        // Once the app is turned off, the latest status must show it off.
        var latest = await fixture.CallAsync<AppRunStatusDto>("AppRunManager", "GetLatestStatusAsync");
        Assert.False(latest.IsOn);
        Assert.Equal(AppOverallState.Off, latest.Overall);
    }

    [Fact]
    public async Task RunAndStreamStatus_BackendBuildErrorShowsAsProblem()
    {
        var p = await ProjectAsync();
        // Starts a task so the broken file sits on a task branch rather than on main.
        var (_, work) = await StartTaskAsync("Run broken");
        Assert.True(work.Success, work.Message);
        var manager = Path.Combine(p.Root, "Services", "App.Api", "Managers", "HealthManager.cs");
        File.AppendAllText(manager, "\nnot csharp\n");
        try
        {
            var (response, reader, status) = await RunUntilAsync(s => s.Problems.Any(x => x.Kind == ProblemKind.BuildError));
            // The run is stopped before the captured status is checked, so a failing assertion
            // does not leave the app running.
            await TurnOffAsync(response, reader);

            // The build problem must name the back end and the broken file by its
            // repository-relative path, and it puts the overall state in Error.
            var problem = status.Problems.First(x => x.Kind == ProblemKind.BuildError);
            Assert.Equal(ProblemTarget.Backend, problem.Target);
            Assert.Equal("Services/App.Api/Managers/HealthManager.cs", problem.File);
            Assert.Equal(AppOverallState.Error, status.Overall);
        }
        finally
        {
            // git checkout -- . restores the tracked files, which undoes the appended line so the
            // shared clone builds again for the other tests.
            Git(p.Root, "checkout -- .");
        }
    }
}
