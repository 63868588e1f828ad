/*
 * Runs CodingManager's code-intelligence calls over HTTP against one shared project. SetUpAsync
 * creates that project once, writes the sources in AddedFiles into it, and gives every test the
 * same project name and bearer token, so each test must leave the project usable for the others.
 * The added sources are built so that each call has something to find: a partial class split over
 * two files, an interface with two implementations, a manager calling into an engine, a DTO
 * spanning several type mappings, and a front-end view that imports the generated client.
 */
using System.Xml.Linq;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.SemanticNavigation;

namespace App.Local.Tests;

/// <summary>
/// Semantic navigation, front-end API generation, package search and install, and shadcn, through HTTP on a
/// project made by CreateLocalProject with a few C# files added.
/// </summary>
[Collection("App")]
public class CodeIntelTests(AppFixture fixture)
{
    /// <summary>
    /// Guards the one-time setup. xUnit builds a new instance of the class for each test, so the
    /// guard and the cached project are static and shared by all of them.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Null until the first SetUpAsync finishes; afterwards it holds the created project's name and
    /// token.
    /// </summary>
    private static (string Name, string Token)? _project;

    private static readonly Dictionary<string, string> AddedFiles = new()
    {
        ["Services/App.Api/Engines/GreetingEngine.cs"] = """
            namespace App.Api.Engines;

            public partial class GreetingEngine : IGreeter
            {
                public string Greet(string name) => Format("Hello", name);
            }
            """,
        ["Services/App.Api/Engines/GreetingEngine.2.cs"] = """
            namespace App.Api.Engines;

            public partial class GreetingEngine
            {
                private static string Format(string word, string name) => $"{word}, {name}!";
            }

            public interface IGreeter
            {
                string Greet(string name);
            }

            public class QuietGreeter : IGreeter
            {
                public string Greet(string name) => name;
            }
            """,
        ["Services/App.Api/Managers/GreetingManager.cs"] = """
            using App.Api.Engines;
            using App.ServiceInvoker.Interfaces;
            using Contracts.Dto;

            namespace App.Api.Managers;

            public class GreetingManager(GreetingEngine engine) : IManagerService
            {
                public Task<GreetingDto> Greet(GreetingRequestDto request) => Task.FromResult(new GreetingDto { Text = engine.Greet(request.Name) });

                public Task Forget(GreetingRequestDto request) => Task.CompletedTask;
            }
            """,
        ["Services/Contracts.Dto/GreetingDto.cs"] = """
            using Contracts.Domain.Enums;

            namespace Contracts.Dto;

            public class GreetingRequestDto
            {
                public string Name { get; set; } = "";
            }

            public class GreetingDto
            {
                public string Text { get; set; } = "";
                public Guid Id { get; set; }
                public int? Count { get; set; }
                public List<string> Tags { get; set; } = new();
                public Dictionary<string, decimal> Scores { get; set; } = new();
                public HealthStatus Status { get; set; }
            }
            """,
        ["react-app/src/views/GreetingView.tsx"] = """
            import GreetingManager from "../api/GreetingManager";

            export default async function greet(name: string) {
              return (await GreetingManager.Greet({ name })).text;
            }
            """,
    };

    /// <summary>The project (created once for the class, with the files above added) and its user's bearer token.</summary>
    private async Task<(string Project, string Token)> SetUpAsync()
    {
        // A plain lock cannot span the awaited project creation inside, hence the async semaphore.
        await Gate.WaitAsync();
        try
        {
            // Checked under the gate, so only the first caller creates the project and the rest
            // reuse it.
            if (_project == null)
            {
                // Eight hex characters from a fresh Guid keep the folder name unique under the
                // projects root, e.g. codeintel-3f9a1c2b.
                var created = await TestProjects.CreateAsync(fixture, "codeintel-" + Guid.NewGuid().ToString("N")[..8]);
                // The files go onto disk before any navigation call, so every tool sees them as
                // part of the project.
                foreach (var (path, text) in AddedFiles) File.WriteAllText(Path.Combine(created.Root, path), text);
                _project = (created.Name, created.Token);
            }
        }
        finally
        {
            // Released in finally so a failed creation does not leave later tests waiting; the
            // next caller retries, since _project is still null.
            Gate.Release();
        }

        // Read outside the gate; by this point _project has been set by this caller or an earlier
        // one, because a failed creation throws before reaching here.
        return _project.Value;
    }

    /// <summary>
    /// Absolute project folder, for tests that check files written to disk.
    /// </summary>
    private string Root(string project) => Path.Combine(fixture.ProjectsRoot, project);

    [Fact]
    public async Task SemanticClassReadOperation_Overview_MergesPartialClassParts()
    {
        var (project, token) = await SetUpAsync();

        // GetOverview on the partial class is expected to list members from both files, including
        // the private Format in GreetingEngine.2.cs, and to name that second file by its
        // project-relative path.
        var result = await fixture.CallAsync<SemanticClassReadOperationResponseDto>("CodingManager", "SemanticClassReadOperation",
            new SemanticClassReadOperationRequestDto { ProjectName = project, ClassNames = ["GreetingEngine"], Operation = SemanticClassReadOperationType.GetOverview }, token);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("public string Greet(string name)", result.OutputText);
        Assert.Contains("private static string Format(string word, string name)", result.OutputText);
        Assert.Contains("Services/App.Api/Engines/GreetingEngine.2.cs", result.OutputText);
    }

    [Fact]
    public async Task SemanticClassReadOperation_GetMethods_EndsOnTheMethodsLastLine()
    {
        var (project, token) = await SetUpAsync();

        var result = await fixture.CallAsync<SemanticClassReadOperationResponseDto>("CodingManager", "SemanticClassReadOperation",
            new SemanticClassReadOperationRequestDto { ProjectName = project, ClassNames = ["GreetingEngine"], Operation = SemanticClassReadOperationType.GetMethods, TargetMethods = ["Greet"] }, token);

        Assert.True(result.Success, result.ErrorMessage);
        var block = Assert.Single(result.Blocks);
        Assert.Equal((5, 5), (block.StartLine, block.EndLine));
        // The block text is the line number, one space, then the source line as written, keeping
        // its four-space indent; that gives the five spaces after the 5.
        Assert.Equal("5     public string Greet(string name) => Format(\"Hello\", name);", block.Text);
    }

    [Fact]
    public async Task SemanticNavigation_MissingClassOrMethod_AnswersNotFound()
    {
        var (project, token) = await SetUpAsync();

        // Missing names come back as unsuccessful answers with a success status, so CallAsync
        // still deserializes them. The missing-class case may carry its message in either field,
        // which is why the two fields are concatenated before the check.
        var noClass = await fixture.CallAsync<SemanticClassReadOperationResponseDto>("CodingManager", "SemanticClassReadOperation",
            new SemanticClassReadOperationRequestDto { ProjectName = project, ClassNames = ["NoSuchEngine"], Operation = SemanticClassReadOperationType.GetOverview }, token);
        var noMethod = await fixture.CallAsync<ReadCallStackResponseDto>("CodingManager", "ReadCallStack",
            new ReadCallStackRequestDto { ProjectName = project, ClassName = "GreetingManager", MethodName = "Wave" }, token);

        Assert.False(noClass.Success);
        Assert.Contains("not found", noClass.ErrorMessage + noClass.OutputText);
        Assert.False(noMethod.Success);
        Assert.Contains("Method 'Wave' not found", noMethod.Message);
    }

    [Fact]
    public async Task ReadCallStack_FollowsCallsIntoEnginesAndFindsFrontendUsages()
    {
        var (project, token) = await SetUpAsync();

        // The stack starts at GreetingManager.Greet and should reach the engine's Greet body and
        // the Format body it calls, plus the TSX view that imports the generated client.
        var result = await fixture.CallAsync<ReadCallStackResponseDto>("CodingManager", "ReadCallStack",
            new ReadCallStackRequestDto { ProjectName = project, ClassName = "GreetingManager", MethodName = "Greet" }, token);

        Assert.True(result.Success, result.ErrorMessage ?? result.Message);
        // The blocks are joined so each snippet is found whichever block holds it.
        var text = string.Join("\n", result.Blocks.Select(b => b.Text));
        Assert.Contains("Format(\"Hello\", name)", text);
        Assert.Contains("$\"{word}, {name}!\"", text);
        Assert.Contains("react-app/src/views/GreetingView.tsx", text);
    }

    [Fact]
    public async Task ListInterfaceImplementations_ListsEveryImplementingClass()
    {
        var (project, token) = await SetUpAsync();

        // The two implementers sit in different files: GreetingEngine in GreetingEngine.cs and
        // QuietGreeter in GreetingEngine.2.cs.
        var result = await fixture.CallAsync<ListInterfaceImplementationsResponseDto>("CodingManager", "ListInterfaceImplementations",
            new ListInterfaceImplementationsRequestDto { ProjectName = project, Name = "IGreeter" }, token);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("GreetingEngine", result.OutputText);
        Assert.Contains("QuietGreeter", result.OutputText);
    }

    [Fact]
    public async Task GetReferences_GivesDeclarationAndProjectRelativeReferences()
    {
        var (project, token) = await SetUpAsync();

        var result = await fixture.CallAsync<GetReferencesResponseDto>("CodingManager", "GetReferences",
            new GetReferencesRequestDto { ProjectName = project, ClassName = "GreetingEngine", MemberName = "Greet" }, token);

        Assert.True(result.Success, result.ErrorMessage);
        // Block paths are expected relative to the project root with forward slashes; both the
        // manager's call site and the declaring file must appear.
        Assert.Contains(result.Blocks, b => b.FilePath == "Services/App.Api/Managers/GreetingManager.cs" && b.Text.Contains("engine.Greet(request.Name)"));
        Assert.Contains(result.Blocks, b => b.FilePath == "Services/App.Api/Engines/GreetingEngine.cs");
    }

    [Fact]
    public async Task GenerateForFile_WritesManagerClientAndDtosWithMappedTypes()
    {
        var (project, token) = await SetUpAsync();
        // Generated files land under react-app/src/api. ChangedFiles names the client as
        // src/api/... and the DTO files by bare name.
        var api = Path.Combine(Root(project), "react-app", "src", "api");

        var manager = await fixture.CallAsync<CSharpApiGenerationResultDto>("CodingManager", "GenerateForFileAsync",
            new GenerateFrontEndFileFromBackendRequestDto { ProjectName = project, RelativeFilePath = "Services/App.Api/Managers/GreetingManager.cs" }, token);
        // Generating for the enum file rewrites Enums.ts and AppDtos.ts, in exactly the order that
        // the Assert.Equal below checks.
        var dtos = await fixture.CallAsync<CSharpApiGenerationResultDto>("CodingManager", "GenerateForFileAsync",
            new GenerateFrontEndFileFromBackendRequestDto { ProjectName = project, RelativeFilePath = "Services/Contracts.Domain/Enums/HealthStatus.cs" }, token);

        Assert.Contains("src/api/GreetingManager.ts", manager.ChangedFiles);
        var client = File.ReadAllText(Path.Combine(api, "GreetingManager.ts"));
        Assert.Contains("import { GreetingRequestDto, GreetingDto } from \"./AppDtos\";", client);
        Assert.Contains("const Greet = (request: GreetingRequestDto, options?: ApiClientRequestOptions): Promise<GreetingDto> =>", client);
        // Forget returns a plain Task, so its client function returns Promise<void>.
        Assert.Contains("Promise<void>", client);
        Assert.Equal(["Enums.ts", "AppDtos.ts"], dtos.ChangedFiles);
        // Line endings are normalised so the two-line match holds on Windows too. Enum members are
        // emitted with string values.
        Assert.Contains("export enum HealthStatus {\n  Healthy = \"Healthy\",", File.ReadAllText(Path.Combine(api, "Enums.ts")).ReplaceLineEndings("\n"));
        var appDtos = File.ReadAllText(Path.Combine(api, "AppDtos.ts"));
        Assert.Contains("import { HealthStatus } from \"./Enums\";", appDtos);
        // Expected mappings, each indented two spaces with C# property casing kept: string→string,
        // Guid→string, int?→number | null, List<string>→string[], Dictionary<string,
        // decimal>→Record<string, number>, enum→HealthStatus.
        foreach (var line in new[] { "Text: string;", "Id: string;", "Count: number | null;", "Tags: string[];", "Scores: Record<string, number>;", "Status: HealthStatus;" })
        {
            Assert.Contains("  " + line, appDtos);
        }
    }

    [Fact]
    public async Task SearchPackages_FindsNugetAndNpmPackages()
    {
        // Package search needs no project, only the token.
        var (_, token) = await SetUpAsync();

        var nuget = await fixture.CallAsync<NugetPackageSearchResultDto>("CodingManager", "SearchNugetPackages",
            new NugetPackageSearchRequestDto { Query = "newtonsoft", PageSize = 5 }, token);
        var npm = await fixture.CallAsync<NpmPackageSearchResultDto>("CodingManager", "SearchNpmPackages",
            new NpmPackageSearchRequestDto { Query = "dayjs", Size = 3, MaxVersionsPerPackage = 2 }, token);

        // Exactly one Newtonsoft.Json result is expected, and its reported version must be among
        // its listed versions.
        var json = Assert.Single(nuget.Results, p => p.Id == "Newtonsoft.Json");
        Assert.Contains(json.Version, json.Versions);
        var dayjs = Assert.Single(npm.Results, p => p.Name == "dayjs");
        // MaxVersionsPerPackage = 2 caps the version list at two.
        Assert.Equal(2, dayjs.Versions.Count);
        // Reads the dayjs registry document straight from the fixture's package server to work out
        // the expected newest version.
        using var document = System.Text.Json.JsonDocument.Parse(await fixture.Http.GetStringAsync(fixture.StandIn.Urls.First().TrimEnd('/') + "/npm/dayjs"));
        var published = document.RootElement.GetProperty("versions").EnumerateObject().Select(v => v.Name).ToHashSet();
        // The registry's time map also holds keys that are not versions, so it is filtered to
        // published version names before the latest date is taken. That version must come first in
        // the answer.
        Assert.Equal(document.RootElement.GetProperty("time").EnumerateObject().Where(t => published.Contains(t.Name)).MaxBy(t => t.Value.GetDateTimeOffset()).Name, dayjs.Versions[0]);
        Assert.False(string.IsNullOrEmpty(dayjs.Description));
    }

    [Fact]
    public async Task InstallPackages_Nuget_EntriesWithoutVersionAreDropped()
    {
        var (project, token) = await SetUpAsync();
        // Local helper that sends one InstallPackages call for App.Api.csproj with the given
        // entries.
        Task<PackageManagerInstallResultDto> Install(params PackageInstallPackageDto[] packages) =>
            fixture.CallAsync<PackageManagerInstallResultDto>("CodingManager", "InstallPackages", new PackageManagerInstallRequestDto
            {
                Ecosystem = PackageEcosystem.Nuget, ProjectName = project, TargetProject = "Services/App.Api/App.Api.csproj", Packages = [.. packages]
            }, token);

        // Its only entry lacks a version, so nothing is left to install and the answer fails with
        // that message.
        var versionless = await Install(new PackageInstallPackageDto { PackageIdentifier = "Newtonsoft.Json" });
        // Serilog has no version and is dropped. Only Newtonsoft.Json 13.0.4 is installed, leaving
        // a single PackageReference and a single package result.
        var installed = await Install(new PackageInstallPackageDto { PackageIdentifier = "Newtonsoft.Json", Version = "13.0.4" }, new PackageInstallPackageDto { PackageIdentifier = "Serilog" });

        Assert.False(versionless.Success);
        Assert.Equal("No packages were provided.", versionless.NugetResult!.Message);
        var csproj = XDocument.Load(Path.Combine(Root(project), "Services", "App.Api", "App.Api.csproj"));
        var reference = Assert.Single(csproj.Descendants("PackageReference"));
        Assert.Equal(("Newtonsoft.Json", "13.0.4"), (reference.Attribute("Include")?.Value, reference.Attribute("Version")?.Value));
        Assert.Equal("Newtonsoft.Json", Assert.Single(installed.NugetResult!.PackageResults).PackageId);
    }

    [Fact]
    public async Task InstallPackages_Npm_ChecksVersionsRewritesPackageJsonAndInstalls()
    {
        var (project, token) = await SetUpAsync();
        var reactApp = Path.Combine(Root(project), "react-app");

        // 99.0.0 is not a published left-pad version, so that package's own result fails. 1.3.0 is
        // published, so it is written to package.json and installed into node_modules.
        var missing = await fixture.CallAsync<PackageManagerInstallResultDto>("CodingManager", "InstallPackages", new PackageManagerInstallRequestDto
        {
            Ecosystem = PackageEcosystem.Npm, ProjectName = project, Packages = [new PackageInstallPackageDto { PackageIdentifier = "left-pad", Version = "99.0.0" }]
        }, token);
        var installed = await fixture.CallAsync<PackageManagerInstallResultDto>("CodingManager", "InstallPackages", new PackageManagerInstallRequestDto
        {
            Ecosystem = PackageEcosystem.Npm, ProjectName = project, Packages = [new PackageInstallPackageDto { PackageIdentifier = "left-pad", Version = "1.3.0" }]
        }, token);

        Assert.False(missing.NpmResult!.PackageResults.Single().Success);
        Assert.True(installed.Success, installed.Message + installed.NpmResult?.InstallLog);
        Assert.Contains("\"left-pad\": \"1.3.0\"", File.ReadAllText(Path.Combine(reactApp, "package.json")));
        Assert.True(File.Exists(Path.Combine(reactApp, "node_modules", "left-pad", "package.json")));
    }

    [Fact]
    public async Task InstallPackages_Npm_InstallWritingManyWarningsFinishes()
    {
        var (project, token) = await SetUpAsync();
        var packageJson = Path.Combine(Root(project), "react-app", "package.json");
        var original = File.ReadAllText(packageJson);
        var withWarnings = System.Text.Json.Nodes.JsonNode.Parse(original)!;
        // The postinstall script writes 6000 lines to stderr, so the install produces a very large
        // log; the call must still return successfully.
        withWarnings["scripts"]!["postinstall"] = "node -e \"for (let i = 0; i < 6000; i++) console.warn('warning: deprecated ' + i)\"";
        File.WriteAllText(packageJson, withWarnings.ToJsonString());
        try
        {
            var installed = await fixture.CallAsync<PackageManagerInstallResultDto>("CodingManager", "InstallPackages", new PackageManagerInstallRequestDto
            {
                Ecosystem = PackageEcosystem.Npm, ProjectName = project, Packages = [new PackageInstallPackageDto { PackageIdentifier = "left-pad", Version = "1.2.0" }]
            }, token);

            Assert.True(installed.Success, installed.Message + installed.NpmResult?.InstallLog);
        }
        finally
        {
            // Restores package.json so later tests on the shared project do not run the noisy
            // script.
            File.WriteAllText(packageJson, original);
        }
    }

    [Fact]
    public async Task Shadcn_SearchViewAndAdd_UseTheRegistry()
    {
        var (project, token) = await SetUpAsync();

        // Search, view and add go through one method chosen by Operation; add must write kbd.tsx
        // under src/components/ui.
        var search = await fixture.CallAsync<ShadcnToolResultDto>("CodingManager", "Shadcn",
            new ShadcnToolRequestDto { ProjectName = project, Operation = "search", Query = "card" }, token);
        var view = await fixture.CallAsync<ShadcnToolResultDto>("CodingManager", "Shadcn",
            new ShadcnToolRequestDto { ProjectName = project, Operation = "view", ComponentNames = ["kbd"] }, token);
        var add = await fixture.CallAsync<ShadcnToolResultDto>("CodingManager", "Shadcn",
            new ShadcnToolRequestDto { ProjectName = project, Operation = "add", ComponentNames = ["kbd"] }, token);

        Assert.True(search.Success, search.Output);
        Assert.Contains("@shadcn/card", search.Output);
        Assert.True(view.Success, view.Output);
        Assert.Contains("function Kbd", view.Output);
        Assert.True(add.Success, add.Output);
        // The view output holds the component source with its quotes backslash-escaped.
        Assert.Contains("data-slot=\\\"kbd\\\"", view.Output);
        Assert.True(File.Exists(Path.Combine(Root(project), "react-app", "src", "components", "ui", "kbd.tsx")));
    }
}
