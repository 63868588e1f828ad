/*
 * Runs CodingManager's file, diff, config, search, batch and git jobs over HTTP on one project
 * that the tests share. InitializeAsync creates the project once. Before each test it force-resets
 * a task branch to main and removes untracked and ignored files, so a test can write, commit or
 * delete without seeing an earlier test's leftovers. Git runs the git CLI in the project folder
 * for setup and checks. Task and config state is set up directly in fixture.Cloud under its lock,
 * since the running app reads the same store.
 */
using System.Diagnostics;
using System.Text;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.RepoFs;

namespace App.Local.Tests;

/// <summary>
/// CodingManager's jobs over HTTP, on one project created with CreateLocalProject for these tests; each
/// test starts from its first commit on a task branch checked out from main (as a project being worked on looks locally).
/// </summary>
[Collection("App")]
public class CodingTests(AppFixture fixture) : IAsyncLifetime
{
    /// <summary>
    /// Static because xUnit builds a new instance for each test. It caches the created project's
    /// token, user id, project id, name and folder.
    /// </summary>
    private static (string Token, Guid UserId, Guid ProjectId, string Name, string Root)? _project;
    /// <summary>
    /// Per-test copies unpacked from _project; the user id is discarded.
    /// </summary>
    private string _name = "", _root = "", _token = "";
    private Guid _projectId;

    public async Task InitializeAsync()
    {
        // With ??=, only the first test to run creates the project; every later one reuses it.
        _project ??= await TestProjects.CreateAsync(fixture, "coding-" + Guid.NewGuid().ToString("N")[..8]);
        (_token, _, _projectId, _name, _root) = _project.Value;
        // -B points branch task at main's tip even if the branch exists, and -f drops uncommitted
        // edits, so commits made on task by an earlier test are gone.
        Git("checkout", "-q", "-f", "-B", "task", "main");
        // -d also removes untracked folders, and -x removes ignored files as well as untracked
        // ones.
        Git("clean", "-q", "-fdx");
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private Task<T> Call<T>(string method, object body) => fixture.CallAsync<T>("CodingManager", method, body, _token);

    private string Git(params string[] args)
    {
        // Output is captured so it can explain a failed assertion and be returned for the log and
        // status checks.
        var psi = new ProcessStartInfo("git") { WorkingDirectory = _root, RedirectStandardOutput = true, RedirectStandardError = true };
        // A commit identity is passed on every call, so commits succeed without any global git
        // configuration.
        foreach (var a in new[] { "-c", "user.name=Test", "-c", "user.email=test@example.com" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Any non-zero exit fails the test, with git's own output as the message.
        Assert.True(p.ExitCode == 0, output);
        return output.Trim();
    }

    /// <summary>
    /// Stages every change, deletions included, then commits.
    /// </summary>
    private void Commit(string message) { Git("add", "-A"); Git("commit", "-q", "-m", message); }

    private string P(string rel) => Path.Combine(_root, rel);
    private string Read(string rel) => File.ReadAllText(P(rel));
    private void Write(string rel, string text) { Directory.CreateDirectory(Path.GetDirectoryName(P(rel))!); File.WriteAllText(P(rel), text); }

    /// <summary>
    /// Flattens a tree into its files by recursing through Children and taking each directory's
    /// ChangedFiles.
    /// </summary>
    private static IEnumerable<FileTreeFileDto> AllFiles(FileTreeDirectoryDto d) => d.ChangedFiles.Concat(d.Children.SelectMany(AllFiles));

    private Contracts.Dto.Tasks.PlannedTaskDto AddTask(Guid projectId, string name, Guid? userId, List<ConfigDiffDto>? diffs = null)
    {
        // The running app also reads Cloud, so changes go through its Lock, as SignInAsync does.
        lock (fixture.Cloud.Lock) return fixture.Cloud.AddTask(projectId, name, userId, diffs);
    }

    private const string MainTsx = "react-app/src/main.tsx";
    private const string Manager = "Services/App.Api/Managers/HealthManager.cs";

    [Fact]
    public async Task InitiateChat_CreatesThreadAndLinksItToTheTask()
    {
        var projectId = _projectId;
        // A task with no user. Its ImplementationThreads list is read after the call to find the
        // new thread.
        var task = AddTask(projectId, "Chat", null);

        var result = await Call<InitiateChatResponseDto>("InitiateChat", new { projectName = _name, projectId, taskId = task.Id });

        Assert.True(result.Success);
        Assert.Contains(task.ImplementationThreads, t => t.ThreadId.ToString() == result.ThreadId);
    }

    [Fact]
    public async Task Configs_UpdateWritesTheFilesAndRecordsTheTaskDiff_GetOverlaysTheTaskDiffsWithSecretsBlanked()
    {
        ProjectFullDto project;
        lock (fixture.Cloud.Lock)
        {
            // Config values are set straight on the cloud project: Theme, a secret ApiKey, and
            // Old, which the task's diff deletes.
            project = fixture.Cloud.ProjectStore[_projectId];
            project.ConfigValues = [new("Theme", ConfigType.EnvVar, "Light"), new("ApiKey", ConfigType.EnvVar, "s3cret", isSecret: true), new("Old", ConfigType.EnvVar, "x")];
        }
        var task = AddTask(project.Id, "Config", null, [new ConfigDiffDto { Operation = ConfigDiffOperation.Delete, Value = new ConfigValueDto("Old", ConfigType.EnvVar) }]);

        // The update writes Theme=Dark into the project's .env and records an Update diff on the
        // task.
        var updated = await Call<OperationResultDto>("UpdateConfigAsync", new { projectId = project.Id, taskId = task.Id, name = "Theme", type = ConfigType.EnvVar, value = "Dark", operation = ConfigDiffOperation.Update });
        // Reading with the task overlays its diffs: Old is gone, Theme reads Dark, and the secret
        // ApiKey comes back with an empty value. Sorted, that gives ApiKey: and Theme:Dark.
        var configs = await Call<GetAllConfigsResponseDto>("GetAllConfigsAsync", new { projectId = project.Id, taskId = task.Id.ToString() });

        Assert.True(updated.Success, updated.Message);
        Assert.Contains("Theme=Dark", File.ReadAllLines(P(".env")));
        Assert.Contains(task.ConfigDiffs!, d => d.Operation == ConfigDiffOperation.Update && d.Value.Name == "Theme" && d.Value.Value == "Dark");
        Assert.Equal(["ApiKey:", "Theme:Dark"], configs.Configs.Select(c => $"{c.Name}:{c.Value}").Order());
    }

    [Fact]
    public async Task FileTrees_ShowTheProjectWithChangedFilesMarked()
    {
        // An edited tracked file and a new untracked file, expected in the tree as Updated and
        // Added.
        Write(MainTsx, "// changed\n");
        Write("react-app/src/views/NewView.tsx", "export {}\n");

        var tree = await Call<FileTreeDirectoryDto>("GetProjectFileTreeAsync", new { projectName = _name });
        var at = await Call<FileTreeDirectoryDto>("GetProjectFileTreeAtAsync", new { projectName = _name, baseDirectory = "react-app/src/views" });
        var text = await Call<GetStructuredPlainTextFileTreeResponseDto>("GetStructuredPlainTextFileTreeAt", new { projectName = _name, baseDirectory = "react-app" });
        var focused = await Call<FileTreeDirectoryDto>("GetProjectFileTreeFocusedAsync", new { projectName = _name });

        Assert.Contains(AllFiles(tree), f => f.FilePath.EndsWith("main.tsx") && f.DiffState == DiffType.Updated);
        Assert.Contains(AllFiles(tree), f => f.FilePath.EndsWith("NewView.tsx") && f.DiffState == DiffType.Added);
        // The tree at views lists the project's HomeView.tsx plus the new file.
        Assert.Equal(["HomeView.tsx", "NewView.tsx"], AllFiles(at).Select(f => f.Name).Order());
        // The plain-text tree indents four spaces per level below its base: src/ sits under
        // react-app at four spaces, and api/ at eight.
        Assert.Contains("\n    src/\n        api/", text.PlainTextTree);
        Assert.Contains("\n    package.json", text.PlainTextTree);
        // The focused tree is expected to include HealthManager.cs even though this test does not
        // change it.
        Assert.Contains(AllFiles(focused), f => f.FilePath.EndsWith("HealthManager.cs"));
    }

    [Fact]
    public async Task Diffs_ListChangedFilesWithoutGeneratedConfigAndWithTheTaskConfigDiffs()
    {
        var projectId = _projectId;
        // The task carries one Add config diff, which every diff answer must report alongside the
        // file diffs.
        var task = AddTask(projectId, "Diffs", null, [new ConfigDiffDto { Operation = ConfigDiffOperation.Add, Value = new ConfigValueDto("Theme", ConfigType.Enum, "Dark") }]);
        Write(MainTsx, Read(MainTsx) + "// more\n");
        Write(Manager, Read(Manager) + "// more\n");
        // appsettings.json is changed too but must not appear in any file list.
        Write("Services/App.Api/appsettings.json", "{}");
        var request = new { projectName = _name, projectId, taskId = task.Id };

        var diffs = await Call<GetDiffsResponseDto>("GetCurrentDiffs", request);
        var list = await Call<ListChangedFilesResponseDto>("ListChangedFiles", request);
        var grouped = await Call<FileTreeDirectoryDto>("GetChangedFilesGroupedTree", request);
        // Asking for both main.tsx and the excluded settings file returns only main.tsx.
        var fileDiffs = await Call<GetDiffsResponseDto>("GetFileDiffs", new { projectName = _name, projectId, taskId = task.Id, filePaths = new[] { MainTsx, "Services/App.Api/appsettings.json" } });

        Assert.Equal(new[] { Manager, MainTsx }.Order(), diffs.FileDiffs.Select(d => d.RelativePath).Order());
        Assert.Equal(new[] { Manager, MainTsx }.Order(), list.ChangedFiles.Select(d => d.RelativePath).Order());
        Assert.Equal("Theme", Assert.Single(list.ConfigDiffs).Value.Name);
        Assert.Single(diffs.ConfigDiffs);
        // Changed files are grouped by side, then by bucket: the manager under Back End/Managers
        // and main.tsx under Front End/Other.
        Assert.Equal(["Back End/Managers", "Front End/Other"], grouped.Children.SelectMany(side => side.Children.Select(b => side.Name + "/" + b.Name)).Order());
        Assert.Equal(MainTsx, Assert.Single(fileDiffs.FileDiffs).RelativePath);
        Assert.Single(fileDiffs.ConfigDiffs);
    }

    [Fact]
    public async Task Search_FindsLinesInTheWholeProjectOrOneFile()
    {
        // The lower-case query is expected to match case-insensitively, finding a hit in
        // HealthManager.cs.
        var all = await Call<FullTextSearchResponseDto>("FullTextSearch", new { projectName = _name, query = "healthstatus.healthy" });
        var inFile = await Call<FindInCodebaseResponseDto>("FindInCodebase", new { projectName = _name, query = "Healthy", filePath = "Services/Contracts.Domain/Enums/HealthStatus.cs" });
        // Batch results keep request order: hits for the first query and an empty list for text
        // found nowhere.
        var batch = await Call<FindInCodebaseBatchResponseDto>("FindInCodebaseBatch", new { projectName = _name, requests = new object[] { new { query = "HealthManager" }, new { query = "no-such-text-anywhere" } } });

        // Path separators are normalised so the check holds on Windows.
        Assert.Contains(all.Results, r => r.FilePath.Replace('\\', '/').EndsWith("HealthManager.cs"));
        Assert.All(inFile.Results, r => Assert.EndsWith("HealthStatus.cs", r.FilePath));
        Assert.NotEmpty(inFile.Results);
        Assert.NotEmpty(batch.Results[0].Results);
        Assert.Empty(batch.Results[1].Results);
    }

    [Fact]
    public async Task Search_FindsLinesInAProjectWhoseFolderNameIsAnExcludedFolderName()
    {
        // A second project, named Release like a folder the search passes over; its own root must
        // still be searched.
        var release = await TestProjects.CreateAsync(fixture, "Release");

        var all = await fixture.CallAsync<FullTextSearchResponseDto>("CodingManager", "FullTextSearch", new { projectName = release.Name, query = "healthstatus.healthy" }, release.Token);

        Assert.Contains(all.Results, r => r.FilePath.Replace('\\', '/').EndsWith("HealthManager.cs"));
    }

    [Fact]
    public async Task ReadFile_WholeOrSliceWithLineNumbers_AndReadFilesReportsMissingFiles()
    {
        // Three lines plus a trailing newline.
        Write("notes.txt", "one\ntwo\nthree\n");

        var whole = await Call<FileContentDto>("ReadFile", new { projectName = _name, relativeFilePath = "notes.txt", includeLineNumber = true });
        var slice = await Call<FileContentDto>("ReadFile", new { projectName = _name, relativeFilePath = "notes.txt", startLine = 2, endLine = 2, includeLineNumber = true });
        var many = await Call<ReadFilesResponseDto>("ReadFiles", new { projectName = _name, requests = new object[] { new { relativeFilePath = "notes.txt" }, new { relativeFilePath = "missing.txt" } } });

        // Lines are numbered as number, space, text. Because of the trailing newline, the whole
        // read counts four lines and ends at 4, yet shows only the three text lines.
        Assert.Equal("1 one\n2 two\n3 three", whole.Content);
        Assert.Equal(4, whole.TotalLineCount);
        Assert.Equal(4, whole.EndLine);
        Assert.Equal("2 two", slice.Content);
        Assert.Equal(3, slice.TotalLineCount);
        // A partial read marks itself as truncated.
        Assert.True(slice.IsTruncated);
        // ReadFiles returns raw content without line numbers. A missing file is reported through
        // its own FileExists flag instead of failing the whole call.
        Assert.Equal("one\ntwo\nthree\n", many.Results[0].Content);
        Assert.False(many.Results[1].FileExists);
    }

    [Fact]
    public async Task UpdateFile_AppliesDiffsOrContent_DryRunOnlyPreviews_AndRejectsWhatDoesNotApply()
    {
        Write("notes.txt", "one\ntwo\nthree\n");
        // A hunk that replaces two with TWO, with one and three as context.
        var diff = "--- a/notes.txt\n+++ b/notes.txt\n@@ -1,3 +1,3 @@\n one\n-two\n+TWO\n three\n";

        // dryRun returns the patched text as PreviewContent and leaves the file on disk unchanged.
        var dry = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "notes.txt", unifiedDiff = diff, dryRun = true });
        Assert.Equal("one\nTWO\nthree\n", dry.PreviewContent);
        Assert.Equal("one\ntwo\nthree\n", Read("notes.txt"));

        var applied = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "notes.txt", unifiedDiff = diff });
        Assert.True(applied.Success, applied.Message);
        Assert.Equal("one\nTWO\nthree\n", Read("notes.txt"));

        // A hunk whose context is not in the file is rejected and the file stays as it was.
        var stale = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "notes.txt", unifiedDiff = diff });
        Assert.False(stale.Success);
        Assert.Equal("one\nTWO\nthree\n", Read("notes.txt"));

        // A pure insertion (no context, as git diff -U0 writes it) lands after the line it names.
        var insert = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "notes.txt", unifiedDiff = "@@ -1,0 +2 @@\n+one and a half\n" });
        Assert.True(insert.Success, insert.Message);
        Assert.Equal("one\none and a half\nTWO\nthree\n", Read("notes.txt"));

        // Zero lengths in a header are read as zero: a pure deletion, and lines added to an empty file.
        var delete = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "notes.txt", unifiedDiff = "@@ -2 +1,0 @@\n-one and a half\n" });
        Assert.True(delete.Success, delete.Message);
        Assert.Equal("one\nTWO\nthree\n", Read("notes.txt"));
        Write("empty.txt", "");
        // -0,0 names an empty old file, so the two added lines become its whole content.
        var fill = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "empty.txt", unifiedDiff = "--- /dev/null\n+++ b/empty.txt\n@@ -0,0 +1,2 @@\n+a\n+b\n" });
        Assert.True(fill.Success, fill.Message);
        Assert.Equal("a\nb\n", Read("empty.txt"));

        // newContent replaces the whole file instead of patching it.
        var content = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "notes.txt", newContent = "new\n" });
        Assert.True(content.Success);
        Assert.Equal("new\n", Read("notes.txt"));
    }

    [Fact]
    public async Task GeneratedApiFiles_FollowTheBackend_AndCannotBeEditedByHand()
    {
        // Adding an enum under Contracts.Domain/Enums regenerates Enums.ts and reports it in
        // ChangedFiles.
        var added = await Call<CSharpApiGenerationResultDto>("AddNewFile", new { projectName = _name, relativeFilePath = "Services/Contracts.Domain/Enums/Color.cs", content = "namespace Contracts.Domain.Enums;\n\npublic enum Color { Red, Green }\n" });
        Assert.True(added.Success, added.Message);
        Assert.Contains("Enums.ts", added.ChangedFiles);
        Assert.Contains("Green", Read("react-app/src/api/Enums.ts"));

        // Enums.ts under react-app/src/api is generated; the test expects the hand edit to be
        // refused and the content to stay.
        var edit = await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "react-app/src/api/Enums.ts", newContent = "x" });
        Assert.False(edit.Success);
        Assert.Contains("Green", Read("react-app/src/api/Enums.ts"));

        // Deleting the enum source regenerates Enums.ts without Color's members.
        var deleted = await Call<OperationResultDto>("DeleteFile", new { projectName = _name, relativeFilePath = "Services/Contracts.Domain/Enums/Color.cs" });
        Assert.True(deleted.Success, deleted.Message);
        Assert.False(File.Exists(P("Services/Contracts.Domain/Enums/Color.cs")));
        Assert.DoesNotContain("Green", Read("react-app/src/api/Enums.ts"));
    }

    [Fact]
    public async Task RenameAndMoveFile_MoveTheFileAndSaySo()
    {
        Write("docs/a.md", "a");

        // Chained steps: a.md is renamed to b.md, then moved out of docs to the root as c.md, and
        // finally a move of the now-gone b.md must fail.
        var renamed = await Call<CSharpApiGenerationResultDto>("RenameFile", new { projectName = _name, sourceRelativeFilePath = "docs/a.md", targetRelativeFilePath = "docs/b.md" });
        var moved = await Call<CSharpApiGenerationResultDto>("MoveFile", new { projectName = _name, sourceRelativeFilePath = "docs/b.md", targetRelativeFilePath = "c.md" });
        var missing = await Call<CSharpApiGenerationResultDto>("MoveFile", new { projectName = _name, sourceRelativeFilePath = "docs/b.md", targetRelativeFilePath = "d.md" });

        Assert.True(renamed.Success, renamed.Message);
        Assert.True(moved.Success, moved.Message);
        // The move's message is the English File_Renamed text, formatted with the source path
        // first and the target second.
        Assert.Equal(string.Format(new Localizer(LanguagePreference.English).T(LocalStringKey.File_Renamed), "docs/b.md", "c.md"), moved.Message);
        Assert.Equal("a", Read("c.md"));
        Assert.False(missing.Success);
    }

    [Fact]
    public async Task Directories_AddMoveRename_AndDeleteOnlyWithConfirmation()
    {
        // Adding a folder that already exists fails.
        Assert.True((await Call<OperationResultDto>("AddDirectory", new { projectName = _name, relativeDirectoryPath = "docs" })).Success);
        Assert.False((await Call<OperationResultDto>("AddDirectory", new { projectName = _name, relativeDirectoryPath = "docs" })).Success);
        Write("docs/a.md", "a");
        Assert.True((await Call<OperationResultDto>("MoveDirectory", new { projectName = _name, sourceRelativeDirectoryPath = "docs", targetRelativeDirectoryPath = "react-app/docs" })).Success);
        Assert.True((await Call<OperationResultDto>("RenameDirectory", new { projectName = _name, sourceRelativeDirectoryPath = "react-app/docs", targetRelativeDirectoryPath = "react-app/notes" })).Success);

        // Without confirmDelete the delete is refused and the folder's file survives.
        var unconfirmed = await Call<OperationResultDto>("DeleteDirectory", new { projectName = _name, relativeDirectoryPath = "react-app/notes" });
        Assert.False(unconfirmed.Success);
        Assert.Equal("a", Read("react-app/notes/a.md"));

        Assert.True((await Call<OperationResultDto>("DeleteDirectory", new { projectName = _name, relativeDirectoryPath = "react-app/notes", confirmDelete = true })).Success);
        Assert.False(Directory.Exists(P("react-app/notes")));
    }

    [Fact]
    public async Task FileDirectoryAndPackageJobs_RefusePathsOutsideTheProject()
    {
        // Targets beside the project folder: a file, a folder, and a sibling project whose folder
        // name starts with this project's name. That path shares the project folder's text as a
        // prefix while lying outside it.
        var outside = Path.Combine(fixture.ProjectsRoot, "outside.txt");
        var outsideDir = Path.Combine(fixture.ProjectsRoot, "outside");
        var sibling = Path.Combine(fixture.ProjectsRoot, _name + "-other", "Other.csproj");
        File.WriteAllText(outside, "outside");
        Directory.CreateDirectory(outsideDir);
        Directory.CreateDirectory(Path.GetDirectoryName(sibling)!);
        File.WriteAllText(sibling, "<Project Sdk=\"Microsoft.NET.Sdk\"><ItemGroup /></Project>");
        Write("notes.txt", "notes");

        // Each job gets a ../ path leading out of the project, and each must fail.
        Assert.False((await Call<UpdateFileResponseDto>("UpdateFile", new { projectName = _name, relativeFilePath = "../outside.txt", newContent = "x" })).Success);
        Assert.False((await Call<CSharpApiGenerationResultDto>("AddNewFile", new { projectName = _name, relativeFilePath = "../added.txt", content = "x" })).Success);
        Assert.False((await Call<CSharpApiGenerationResultDto>("MoveFile", new { projectName = _name, sourceRelativeFilePath = "notes.txt", targetRelativeFilePath = "../moved.txt" })).Success);
        Assert.False((await Call<OperationResultDto>("DeleteFile", new { projectName = _name, relativeFilePath = "../outside.txt" })).Success);
        Assert.False((await Call<OperationResultDto>("DeleteDirectory", new { projectName = _name, relativeDirectoryPath = "../outside", confirmDelete = true })).Success);
        // PostAsync rather than CallAsync: the answer's status is not checked, only that the
        // sibling csproj stays unchanged.
        await fixture.PostAsync("CodingManager", "InstallPackages", new PackageManagerInstallRequestDto
        {
            Ecosystem = PackageEcosystem.Nuget, ProjectName = _name, TargetProject = $"../{_name}-other/Other.csproj", Packages = [new PackageInstallPackageDto { PackageIdentifier = "Serilog", Version = "4.0.0" }]
        }, _token);

        // Nothing outside was changed, created or deleted, and notes.txt stayed in place after its
        // refused move.
        Assert.Equal("outside", File.ReadAllText(outside));
        Assert.False(File.Exists(Path.Combine(fixture.ProjectsRoot, "added.txt")));
        Assert.Equal("notes", Read("notes.txt"));
        Assert.True(Directory.Exists(outsideDir));
        Assert.DoesNotContain("Serilog", File.ReadAllText(sibling));
    }

    /// <summary>
    /// Batch entry shape: the operation plus its own argument object.
    /// </summary>
    private static object Op(BatchedRepoFsOperation operation, object args) => new { operation, args };

    [Fact]
    public async Task BatchedRepoFs_PreviewsThenAppliesTheWholeBatch()
    {
        var ops = new[]
        {
            Op(BatchedRepoFsOperation.AddDirectory, new { directoryPath = "docs" }),
            Op(BatchedRepoFsOperation.AddFile, new { filePath = "docs/a.md", newContent = "a\n" }),
            Op(BatchedRepoFsOperation.EditFile, new { filePath = MainTsx, newContent = "// main\n" }),
            Op(BatchedRepoFsOperation.MoveFile, new { sourceFilePath = "react-app/index.html", targetFilePath = "react-app/public/index.html" })
        };

        // Previews only the edit and the move. Each item carries an action tag, and edits also
        // carry the new content; the file on disk is not touched.
        var preview = await Call<BatchedRepoFsPreviewResponseDto>("PreviewBatchedRepoFs", new { projectName = _name, operations = ops.Skip(2) });
        Assert.Equal(["Edit", "Move"], preview.Items.Select(i => i.ActionTag));
        Assert.Equal("// main\n", preview.Items[0].NewContent);
        Assert.NotEqual("// main\n", Read(MainTsx));

        // The full batch runs in order: the folder, the file inside it, the edit, then the move
        // into react-app/public.
        var result = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new { projectName = _name, operations = ops });
        Assert.True(result.Success, result.Error);
        Assert.Equal("a\n", Read("docs/a.md"));
        Assert.Equal("// main\n", Read(MainTsx));
        Assert.True(File.Exists(P("react-app/public/index.html")));
    }

    [Fact]
    public async Task BatchedRepoFs_RollsBackEverythingWhenAnOperationFails()
    {
        var original = Read(MainTsx);
        // The second operation's diff removes a line that main.tsx does not contain, so it fails
        // after the first operation has created docs.md.
        var result = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new
        {
            projectName = _name,
            operations = new[]
            {
                Op(BatchedRepoFsOperation.AddFile, new { filePath = "docs.md", newContent = "a" }),
                Op(BatchedRepoFsOperation.EditFile, new { filePath = MainTsx, unifiedDiff = "@@ -1,1 +1,1 @@\n-no such line\n+x\n" })
            }
        });

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
        Assert.False(result.Results[1].Success);
        // Rollback removes the file the first operation created and leaves main.tsx unchanged.
        Assert.False(File.Exists(P("docs.md")));
        Assert.Equal(original, Read(MainTsx));
    }

    [Fact]
    public async Task BatchedRepoFs_RejectsGeneratedFilesAndUnconfirmedDeletesBeforeTouchingDisk()
    {
        // Each bad operation follows a valid AddFile: one edits a generated client, the other
        // deletes a folder without confirmDelete.
        foreach (var bad in new[]
        {
            Op(BatchedRepoFsOperation.EditFile, new { filePath = "react-app/src/api/HealthManager.ts", newContent = "x" }),
            Op(BatchedRepoFsOperation.DeleteDirectory, new { directoryPath = "react-app/src/stores" })
        })
        {
            var result = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new { projectName = _name, operations = new[] { Op(BatchedRepoFsOperation.AddFile, new { filePath = "docs.md", newContent = "a" }), bad } });

            Assert.False(result.Success);
            // An empty Results list shows the batch was rejected before any operation ran, so
            // docs.md never appears.
            Assert.Empty(result.Results);
            Assert.False(File.Exists(P("docs.md")));
        }
    }

    [Fact]
    public async Task BatchedRepoFs_DeletesADirectoryWhenTheTempFolderIsOnAnotherVolume()
    {
        Directory.CreateDirectory(P("empty"));
        // Kept so the variable can be restored afterwards; if it is null, setting it back removes
        // it again.
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        // /dev/shm is a memory volume apart from the disk that holds the project.
        if (Directory.Exists("/dev/shm")) Environment.SetEnvironmentVariable("TMPDIR", "/dev/shm");
        // The app runs in this process, and on Unix Path.GetTempPath reads TMPDIR, so the app's
        // temp folder is on that volume during the call.
        try
        {
            var result = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new { projectName = _name, operations = new[] { Op(BatchedRepoFsOperation.DeleteDirectory, new { directoryPath = "empty", confirmDelete = true }) } });
            Assert.True(result.Success, result.Error);
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", tmp); }
        // Checked after TMPDIR is restored: the folder must be gone.
        Assert.False(Directory.Exists(P("empty")));
    }

    [Fact]
    public async Task BatchedRepoFs_DeletingAManagerRemovesItsGeneratedClient()
    {
        // Generates the manager's client first, so there is one to remove.
        var generated = await Call<CSharpApiGenerationResultDto>("GenerateForFileAsync", new { projectName = _name, relativeFilePath = Manager });
        Assert.Equal(["src/api/HealthManager.ts"], generated.ChangedFiles);
        Assert.True(File.Exists(P("react-app/src/api/HealthManager.ts")));

        // Deleting the manager source through the batch removes its client, and the result names
        // HealthManager.ts under RegeneratedFiles.
        var result = await Call<BatchedRepoFsResponseDto>("BatchedRepoFs", new { projectName = _name, operations = new[] { Op(BatchedRepoFsOperation.DeleteFile, new { filePath = Manager }) } });

        Assert.True(result.Success, result.Error);
        Assert.Equal(["HealthManager.ts"], result.Results[0].RegeneratedFiles);
        Assert.False(File.Exists(P("react-app/src/api/HealthManager.ts")));
    }

    [Fact]
    public async Task Undo_RevertsFilesToTheForkPointFromMain_AndClearsTheTaskConfigDiffs()
    {
        var projectId = _projectId;
        // A task with one config diff, which UndoAllTaskChanges must clear.
        var task = AddTask(projectId, "Undo", null, [new ConfigDiffDto { Value = new ConfigValueDto("A", ConfigType.Enum, "B") }]);
        // Contents on main, the point the task branch forked from.
        var kitMain = Read(MainTsx);
        var kitManager = Read(Manager);
        // One commit on the task branch, then uncommitted edits on top, so undo must go past that
        // commit to main's version, not just back to HEAD.
        Write(MainTsx, "// committed on the task branch\n");
        Commit("task work");
        Write(MainTsx, "// uncommitted\n");
        Write(Manager, "// uncommitted\n");

        // Undoing one file restores main.tsx from main and leaves the manager's edit in place.
        var one = await Call<OperationResultDto>("UndoFileChanges", new { projectName = _name, relativeFilePath = MainTsx });
        Assert.True(one.Success, one.Message);
        Assert.Equal(kitMain, Read(MainTsx));
        Assert.Equal("// uncommitted\n", Read(Manager));

        // Undoing all task changes restores the manager too and empties the task's config diffs in
        // the cloud.
        var all = await Call<OperationResultDto>("UndoAllTaskChanges", new { projectName = _name, projectId, taskId = task.Id });
        Assert.True(all.Success, all.Message);
        Assert.Equal(kitManager, Read(Manager));
        Assert.Empty(task.ConfigDiffs!);
    }

    [Fact]
    public async Task UploadAttachments_WritesTheFiles_AndRefusesToOverwrite()
    {
        // One attachment, sent as the base64 of its bytes.
        var file = new { fileName = "logo.txt", base64Content = Convert.ToBase64String(Encoding.UTF8.GetBytes("logo")) };

        var first = await Call<OperationResultDto>("UploadAttachments", new { projectName = _name, targetDirectory = "react-app/public", files = new[] { file } });
        // The file is changed by hand between the uploads, so the second upload finds it already
        // present.
        Write("react-app/public/logo.txt", "mine");
        var second = await Call<OperationResultDto>("UploadAttachments", new { projectName = _name, targetDirectory = "react-app/public", files = new[] { file } });

        Assert.True(first.Success, first.Message);
        // The second upload is refused and the hand-written content is kept.
        Assert.False(second.Success);
        Assert.Equal("mine", Read("react-app/public/logo.txt"));
    }

    [Fact]
    public async Task CommitAndPushChanges_CommitsEveryChange()
    {
        Write("docs.md", "a");

        // The author name and email are passed in the request.
        var result = await Call<OperationResultDto>("CommitAndPushChanges", new { projectName = _name, commitMessage = "Add docs", authorName = "Ada", authorEmail = "ada@example.com" });

        Assert.True(result.Success, result.Message);
        // Checks the last commit subject locally and then on the task branch of the project's bare
        // remote, which shows the push happened; an empty porcelain status means every change was
        // committed.
        Assert.Equal("Add docs", Git("log", "-1", "--format=%s"));
        Assert.Equal("Add docs", TestProjects.Git(TestProjects.BareRepo(fixture, _projectId), "log", "-1", "--format=%s", "task"));
        Assert.Equal("", Git("status", "--porcelain"));
    }
}
