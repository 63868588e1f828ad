/*
 * Reverts git changes for a project, installs NuGet or npm packages, routes shadcn operations,
 * uploads attachments, and regenerates TypeScript files (enums, DTOs and one client per manager
 * class) from C# projects loaded through Roslyn. Each public entry point first resolves the
 * project root from the project name. It then hands the work to the git accessor, the package
 * engine, the shadcn engine or the cloud service accessor. The undo and upload methods turn
 * exceptions into a failed OperationResultDto that carries the exception message, while the
 * package and shadcn methods let exceptions propagate. InitializeCodegenWorkspaceAsync points the
 * shared _global context at the project root, loads the workspace and registers the optional Local
 * service. The regeneration helpers then read project and output paths from that same _global.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Domain.Logic.CSharp;
using Contracts.Dto;
using Contracts.Dto.Tasks;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using App.Local.Utilities.I18n;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        /// <summary>
        /// Matching ignores case, so ".TS" and ".ts" hit the same entry; each entry includes the
        /// leading dot, the same form that Path.GetExtension returns.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".ts",
            ".tsx",
            ".js",
            ".jsx",
            ".css",
            ".html",
            ".json",
            ".cs"
        };

        /// <summary>
        /// Discards one file's changes back to the fork point from main, then calls
        /// GenerateForFileAsync for the same path and appends the changed file names it reports to
        /// the success message.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UndoFileChanges(UndoFileChangesRequestDto request)
        {
            // The localizer is created before validation so that even the invalid-request message
            // is localized.
            ILocalizer t = await _localizerFactory.CreateAsync();

            // A null request or a blank project name or path returns a failure without calling git
            // or throwing.
            if (request == null || string.IsNullOrWhiteSpace(request.ProjectName) || string.IsNullOrWhiteSpace(request.RelativeFilePath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Coding_InvalidUndoFileRequest)
                };
            }

            try
            {
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // The discard runs before regeneration; if it throws, regeneration is skipped and
                // the catch below returns the exception message.
                _gitAccessor.DiscardFileChangesBackToForkPointFromMain(
                    projectRoot,
                    request.RelativeFilePath);

                var regenerated = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.RelativeFilePath
                });

                // Example: reverting "react-app/src/App.tsx" where regeneration reports Enums.ts
                // and AppDtos.ts yields the reverted message followed by the regenerated message
                // listing "Enums.ts, AppDtos.ts".
                var message = string.Format(t.T(LocalStringKey.Coding_RevertedFileChanges), request.RelativeFilePath);
                if (regenerated.ChangedFiles.Any())
                {
                    message += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", regenerated.ChangedFiles));
                }

                return new OperationResultDto
                {
                    Success = true,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                // Errors from path resolution, git or regeneration all become Success=false with
                // the raw, unlocalized exception message.
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Discards every change back to the fork point from main, then optionally asks the cloud
        /// TaskManager to clear the task's config diffs. Success reflects only that second step:
        /// with no task given it is true once git succeeds. The message always says all changes
        /// were reverted, even when Success is false.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UndoAllTaskChanges(UndoAllTaskChangesRequestDto request)
        {
            ILocalizer t = await _localizerFactory.CreateAsync();
            try
            {
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                _gitAccessor.DiscardAllChangesBackToForkPointFromMain(projectRoot);

                // Also clear task config diffs if task is provided
                bool configDiffsCleared = true;
                // Both ids must be non-empty; if either is Guid.Empty the cloud call is skipped
                // and configDiffsCleared stays true.
                if (request.ProjectId != Guid.Empty && request.TaskId != Guid.Empty)
                {
                    try
                    {
                        var clearResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                            "TaskManager",
                            "ClearTaskConfigDiffs",
                            new ClearTaskConfigDiffsRequestDto
                            {
                                ProjectId = request.ProjectId,
                                TaskId = request.TaskId
                            },
                            false,
                            false);
                        // A cloud failure, whether returned or thrown, does not roll back the git
                        // discard, so files stay reverted while the result reports failure.
                        configDiffsCleared = clearResult.Success;
                    }
                    catch
                    {
                        // The exception is swallowed here so that a cloud error only flips the
                        // flag instead of reaching the outer catch and replacing the message.
                        configDiffsCleared = false;
                    }
                }

                return new OperationResultDto
                {
                    Success = configDiffsCleared,
                    Message = string.Format(t.T(LocalStringKey.Coding_AllUncommittedChangesReverted), request.ProjectName)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Pass-through with no validation or localization; engine exceptions propagate to the
        /// caller.
        /// </summary>
        [RequireAuthenticated]
        public async Task<NugetPackageSearchResultDto> SearchNugetPackages(
            NugetPackageSearchRequestDto request)
        {
            return await _packageEngine.SearchNugetPackagesAsync(request);
        }

        [RequireAuthenticated]
        public async Task<NpmPackageSearchResultDto> SearchNpmPackages(
            NpmPackageSearchRequestDto request)
        {
            return await _packageEngine.SearchNpmPackagesAsync(request);
        }

        /// <summary>
        /// Normalizes the requested packages, resolves where they go for the chosen ecosystem, and
        /// delegates the install to the package engine. Resolution errors are thrown, not caught.
        /// </summary>
        [RequireAuthenticated]
        public async Task<PackageManagerInstallResultDto> InstallPackages(PackageManagerInstallRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            // Normalization drops null entries and blank identifiers, trims values, and maps blank
            // Version or Purpose to null; for example, " Foo.Bar " with version " " becomes
            // "Foo.Bar" with a null version.
            var normalized = new List<PackageInstallPackageDto>();
            // A null Packages list is treated the same as an empty one.
            if (request.Packages != null)
            {
                foreach (var p in request.Packages)
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.PackageIdentifier))
                    {
                        continue;
                    }

                    normalized.Add(new PackageInstallPackageDto
                    {
                        PackageIdentifier = p.PackageIdentifier.Trim(),
                        Version = string.IsNullOrWhiteSpace(p.Version) ? null : p.Version.Trim(),
                        Purpose = string.IsNullOrWhiteSpace(p.Purpose) ? null : p.Purpose.Trim()
                    });
                }
            }

            // Nothing survived normalization, so the method fails before touching any file; this
            // message is not localized.
            if (normalized.Count == 0)
            {
                return new PackageManagerInstallResultDto
                {
                    Ecosystem = request.Ecosystem,
                    Success = false,
                    Message = "No packages were provided.",
                    NormalizedPackages = new List<PackageInstallPackageDto>()
                };
            }

            // The NuGet target is chosen in this order: an explicit TargetProject, which is
            // validated and may throw; then Services/App.Api/App.Api.csproj; then the first
            // .csproj found anywhere under Services outside bin and obj directories.
            if (request.Ecosystem == PackageEcosystem.Nuget)
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var targetCsproj = ResolveTargetCsprojPath(basePath, request.TargetProject);
                if (targetCsproj == null)
                {
                    var appApiCsproj = Path.Combine(basePath, "Services", "App.Api", "App.Api.csproj");
                    if (File.Exists(appApiCsproj))
                    {
                        targetCsproj = appApiCsproj;
                    }
                    else
                    {
                        var servicesDir = Path.Combine(basePath, "Services");
                        if (Directory.Exists(servicesDir))
                        {
                            // No sort is applied, so when several projects qualify, the one picked
                            // depends on the file system's enumeration order.
                            targetCsproj = Directory.GetFiles(servicesDir, "*.csproj", SearchOption.AllDirectories)
                                .FirstOrDefault(p => !p.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")
                                    && !p.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"));
                        }
                    }
                }

                // No candidate was found, so the FileNotFoundException escapes this method because
                // there is no catch here.
                if (targetCsproj == null)
                {
                    throw new FileNotFoundException(string.Format(t.T(LocalStringKey.Coding_CouldNotFindCsproj), request.ProjectName, basePath));
                }

                // The single-package fields are set empty and the Packages list carries every
                // entry; a missing version becomes an empty string for NuGet, whereas the npm
                // branch keeps it null.
                var nugetReq = new AddNugetPackageRequestDto
                {
                    ProjectName = request.ProjectName,
                    TargetProject = request.TargetProject,
                    PackageId = string.Empty,
                    Version = string.Empty,
                    Packages = normalized.Select(p => new NugetPackageToAddDto
                    {
                        PackageId = p.PackageIdentifier,
                        Version = p.Version ?? string.Empty
                    }).ToList()
                };

                var nugetResult = await _packageEngine.AddNugetPackageAsync(nugetReq, targetCsproj);
                // The reported target is relative to the root with forward slashes; for example,
                // root/Services/App.Api/App.Api.csproj becomes "Services/App.Api/App.Api.csproj"
                // on every platform.
                return new PackageManagerInstallResultDto
                {
                    Ecosystem = request.Ecosystem,
                    Success = nugetResult.Success,
                    Message = nugetResult.Message,
                    NugetResult = nugetResult,
                    NormalizedPackages = normalized,
                    ResolvedTargetProject = Path.GetRelativePath(basePath, targetCsproj).Replace('\\', '/')
                };
            }

            if (request.Ecosystem == PackageEcosystem.Npm)
            {
                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // This throws a localized FileNotFoundException when no package.json exists,
                // before any install is attempted.
                var packageJsonPath = ResolveFrontendPackageJsonPath(basePath, t, request.ProjectName);

                var npmReq = new AddNpmPackageRequestDto
                {
                    ProjectName = request.ProjectName,
                    PackageName = string.Empty,
                    Version = string.Empty,
                    Packages = normalized.Select(p => new NpmPackageToAddDto
                    {
                        PackageName = p.PackageIdentifier,
                        Version = p.Version
                    }).ToList()
                };

                var npmResult = await _packageEngine.AddNpmPackageAsync(npmReq, packageJsonPath);
                return new PackageManagerInstallResultDto
                {
                    Ecosystem = request.Ecosystem,
                    Success = npmResult.Success,
                    Message = npmResult.Message,
                    NpmResult = npmResult,
                    NormalizedPackages = normalized
                };
            }

            // Any ecosystem value other than Nuget or Npm ends here, and the normalized list is
            // still returned so the caller can see what was parsed.
            return new PackageManagerInstallResultDto
            {
                Ecosystem = request.Ecosystem,
                Success = false,
                Message = "Unsupported ecosystem.",
                NormalizedPackages = normalized
            };
        }

        /// <summary>
        /// Resolves the target <c>.csproj</c> from a repo-relative path such as <c>Services/App.Api/App.Api.csproj</c>.
        /// Returns null when <paramref name="targetProject"/> is null or whitespace.
        /// </summary>
        private static string? ResolveTargetCsprojPath(string projectRoot, string? targetProject)
        {
            if (string.IsNullOrWhiteSpace(targetProject))
            {
                return null;
            }
            // Some agents incorrectly pass a project name (e.g. Contracts.Dto) - coerce to repo-relative path.
            if (string.Equals(targetProject.Trim(), "Contracts.Dto", StringComparison.OrdinalIgnoreCase))
            {
                targetProject = "Services/Contracts.Dto/Contracts.Dto.csproj";
            }

            // Full paths collapse ".." segments, so "../Other/X.csproj" resolves outside the root
            // and is rejected by the containment check below.
            var rootFull = Path.GetFullPath(projectRoot);
            var candidate = Path.GetFullPath(Path.Combine(rootFull, targetProject));
            // The resolved path must lie under the full project root. Combining with an absolute
            // TargetProject yields that absolute path, which is then rejected here unless it
            // points under the root.
            if (!IsWithinDirectory(rootFull, candidate))
            {
                throw new InvalidOperationException(
                    $"TargetProject must be within the project directory: '{targetProject}'.");
            }

            // The checks run in order (containment, then extension, then existence), so a path
            // outside the root fails on containment even if it is not a .csproj.
            if (!candidate.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"TargetProject must be a .csproj path: '{targetProject}'.");
            }

            if (!File.Exists(candidate))
            {
                throw new FileNotFoundException($"TargetProject csproj not found: '{targetProject}'.");
            }

            return candidate;
        }

        private static string ResolveFrontendPackageJsonPath(string basePath, ILocalizer t, string projectName)
        {
            // Prefer root-level react-app/package.json (single package.json at root). Fallback: any package.json in tree.
            var rootReact = Path.Combine(basePath, "react-app", "package.json");
            var packageJsonPath = File.Exists(rootReact) ? rootReact : null;
            if (packageJsonPath == null)
            {
                // The fallback scans the whole project tree recursively, skipping paths that
                // contain a node_modules directory; a package.json directly at the root also
                // qualifies, and the first hit depends on enumeration order.
                packageJsonPath = Directory.GetFiles(basePath, "package.json", SearchOption.AllDirectories)
                    .FirstOrDefault(p => !p.Contains($"{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}"));
            }

            if (packageJsonPath == null)
            {
                throw new FileNotFoundException(string.Format(t.T(LocalStringKey.Coding_CouldNotFindPackageJson), projectName, basePath));
            }

            return packageJsonPath;
        }

        /// <summary>
        /// Dispatches on Operation, trimmed and compared case-insensitively, so " search " selects
        /// Search; a null Operation becomes empty and falls through to the unsupported result. The
        /// react-app directory is passed as computed, without checking that it exists, and
        /// CancellationToken.None means these calls cannot be cancelled from here.
        /// </summary>
        [RequireAuthenticated]
        public async Task<ShadcnToolResultDto> Shadcn(ShadcnToolRequestDto request)
        {
            var operation = (request.Operation ?? string.Empty).Trim();
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var reactAppDir = Path.Combine(basePath, "react-app");

            if (string.Equals(operation, "Search", StringComparison.OrdinalIgnoreCase))
            {
                return await _shadcnEngine.SearchAsync(reactAppDir, request, CancellationToken.None);
            }

            if (string.Equals(operation, "View", StringComparison.OrdinalIgnoreCase))
            {
                return await _shadcnEngine.ViewAsync(reactAppDir, request, CancellationToken.None);
            }

            if (string.Equals(operation, "Add", StringComparison.OrdinalIgnoreCase))
            {
                return await _shadcnEngine.AddAsync(reactAppDir, request, CancellationToken.None);
            }

            return new ShadcnToolResultDto
            {
                Success = false,
                Operation = operation,
                Message = "Unsupported ShadCN tool operation. Use Search, View, or Add."
            };
        }

        /// <summary>
        /// Both sides are normalized and lowercased, and the test is a substring match, not a
        /// prefix match; for example, "Services/App.Local/Managers/CodingManager.cs" matches a
        /// service whose ManagersRelative is "Services/App.Local/Managers". The first matching
        /// service in list order wins.
        /// </summary>
        private ServiceContext? TryGetManagerService(string relativeFilePath)
        {
            var normalizedRelativeFilePath = PathUtility.NormalizePath(relativeFilePath).ToLowerInvariant();
            return _global.Services.FirstOrDefault(s =>
                !string.IsNullOrWhiteSpace(s.ManagersRelative) &&
                normalizedRelativeFilePath.Contains(PathUtility.NormalizePath(s.ManagersRelative).ToLowerInvariant()));
        }

        private async Task InitializeCodegenWorkspaceAsync(string projectName)
        {
            // RootDir is assigned before the workspace is ensured because the solution path is
            // then read back from the same _global.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(projectName);

            await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
            AddOptionalLocalProjectIfExists(_global);
        }

        /// <summary>
        /// Enums.ts is written and reported on every call without comparing it to the existing
        /// content. The domain files are loaded once and handed to the DTO step so they are not
        /// loaded a second time.
        /// </summary>
        private async Task<List<string>> RegenerateEnumsAndDtosIfChangedAsync()
        {
            var changedFiles = new List<string>();
            var domainFiles = (await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath())).ToList();

            var enumsTs = _codeGen.BuildEnumsFile(domainFiles);
            File.WriteAllText(Path.Combine(_global.GetTsOutputDir(), "Enums.ts"), enumsTs);
            changedFiles.Add("Enums.ts");

            changedFiles.AddRange(await RegenerateDtosIfChangedAsync(domainFiles));
            return changedFiles;
        }

        /// <summary>
        /// When domainFiles is null, the domain project is loaded here instead. The set of domain
        /// enum names is passed to BuildDtosFile together with the DTO files, and AppDtos.ts is
        /// always written and returned.
        /// </summary>
        private async Task<List<string>> RegenerateDtosIfChangedAsync(List<CSharpFile>? domainFiles = null)
        {
            var resolvedDomainFiles = domainFiles ?? (await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDomainProjFullPath())).ToList();
            var dtoFiles = (await _roslyn.GetAllProjectFilesByPathAsync(_global.GetDtoProjFullPath())).ToList();
            var domainEnumNames = resolvedDomainFiles
                .SelectMany(f => f.Enums)
                .Select(e => e.Name)
                .ToHashSet();

            var dtosTs = _codeGen.BuildDtosFile(dtoFiles, domainEnumNames);
            File.WriteAllText(Path.Combine(_global.GetTsOutputDir(), "AppDtos.ts"), dtosTs);
            return ["AppDtos.ts"];
        }

        /// <summary>
        /// Writes one TypeScript file per qualifying manager class, named after the class,
        /// overwriting any existing file. A missing file, or one the workspace cannot return,
        /// yields an empty list instead of an error.
        /// </summary>
        private async Task<List<string>> RegenerateManagersForFileIfChangedAsync(string fullPath, string serviceName)
        {
            var changedFiles = new List<string>();
            if (!File.Exists(fullPath))
            {
                return changedFiles;
            }

            var file = await _roslyn.GetFileByPathAsync(fullPath);
            if (file == null)
            {
                return changedFiles;
            }

            foreach (var cls in file.Classes.Where(IsGeneratedManagerClass))
            {
                var fileName = cls.Name + ".ts";
                var managerTs = _codeGen.BuildManagerForClass(cls, serviceName);
                File.WriteAllText(Path.Combine(_global.GetTsOutputDir(), fileName), managerTs);
                changedFiles.Add(fileName);
            }

            return changedFiles;
        }

        /// <summary>
        /// Only files that exist are deleted and reported; names with no matching .ts file in the
        /// output directory are skipped silently.
        /// </summary>
        private List<string> DeleteGeneratedManagerFiles(IEnumerable<string> managerClassNames)
        {
            var deleted = new List<string>();
            foreach (var managerName in managerClassNames)
            {
                var fileName = managerName + ".ts";
                var fullPath = Path.Combine(_global.GetTsOutputDir(), fileName);
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                    deleted.Add(fileName);
                }
            }

            return deleted;
        }

        /// <summary>
        /// Returns an empty case-insensitive set when the workspace cannot return the file, so
        /// callers can compare old and new name sets without a null check.
        /// </summary>
        private async Task<HashSet<string>> GetManagerClassNamesForFileAsync(string fullPath)
        {
            var file = await _roslyn.GetFileByPathAsync(fullPath);
            if (file == null)
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            return file.Classes
                .Where(IsGeneratedManagerClass)
                .Select(c => c.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// All four conditions must hold; for example, a public abstract BaseManager is excluded,
        /// while a public non-abstract CodingManager implementing IManagerService is included.
        /// </summary>
        private static bool IsGeneratedManagerClass(CSharpClass c)
        {
            return c.Accessibility == AccessibilityEnum.Public
                && c.Name.EndsWith("Manager", StringComparison.OrdinalIgnoreCase)
                && !c.IsAbstract
                && c.ImplementsIManagerService;
        }

        /// <summary>
        /// Adds the Local service only when its csproj exists on disk and no service named "Local"
        /// (in any case) is registered yet, so repeated initialization does not add duplicates.
        /// </summary>
        private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
        {
            var localCsprojRel = PathUtility.CombineAndNormalize("Services", "App.Local", "App.Local.csproj");
            var localCsprojFull = Path.Combine(global.RootDir, localCsprojRel);
            if (!File.Exists(localCsprojFull))
            {
                return;
            }

            if (global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            global.Services.Add(new ServiceContext("Local", localCsprojRel)
            {
                ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Managers"),
                EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Engines"),
                AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Accessors"),
                UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Utilities")
            });
        }

        /// <summary>
        /// The path must start with the normalized, lowercased TypeScript output folder. After
        /// that, enums.ts, appdtos.ts or any file name containing "manager" counts as generated, so
        /// "taskmanagerhelpers.ts" also qualifies.
        /// </summary>
        private bool IsGeneratedTsFile(string relativePath)
        {
            var normalized = PathUtility.NormalizePath(relativePath).ToLowerInvariant();
            var tsOut = PathUtility.NormalizePath(_global.TsOutputRelative).ToLowerInvariant();
            if (!normalized.StartsWith(tsOut))
            {
                return false;
            }

            var fileName = Path.GetFileName(normalized);
            return fileName is "enums.ts" or "appdtos.ts" || fileName.ToLower().Contains("manager");
        }

        /// <summary>
        /// The manager message requires the name to end in "manager.ts"; a file accepted by
        /// IsGeneratedTsFile only because "manager" appears in the middle of its name gets the
        /// generic message.
        /// </summary>
        private string GetGeneratedFileMessage(ILocalizer t, string relativePath)
        {
            var normalized = PathUtility.NormalizePath(relativePath).ToLowerInvariant();
            var fileName = Path.GetFileName(normalized);

            if (fileName == "enums.ts")
            {
                return t.T(LocalStringKey.Coding_GeneratedFileEnumsCannotModify);
            }

            if (fileName == "appdtos.ts")
            {
                return t.T(LocalStringKey.Coding_GeneratedFileDtosCannotModify);
            }

            if (fileName?.EndsWith("manager.ts") == true)
            {
                return t.T(LocalStringKey.Coding_GeneratedFileManagersCannotModify);
            }

            return t.T(LocalStringKey.Coding_GeneratedFileGenericCannotModify);
        }

        /// <summary>
        /// Counts newline characters plus one: "a\nb" gives 2, "a\n" also gives 2 because the empty
        /// last line counts, and null or "" gives 0. A "\r\n" pair counts once.
        /// </summary>
        private static int CountLines(string? content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return 0;
            }

            var lines = 1;
            var index = 0;
            while ((index = content.IndexOf('\n', index)) != -1)
            {
                lines++;
                index++;
            }

            return lines;
        }

        /// <summary>
        /// Recursion follows the node tree, so the depth of the resulting DTO matches the depth of
        /// the directory tree.
        /// </summary>
        private DirectoryNodeDto ConvertDirectoryNodeToDto(Contracts.Domain.Database.DirectoryNode node)
        {
            return new DirectoryNodeDto
            {
                Name = node.Name,
                Subdirectories = node.Subdirectories.Select(ConvertDirectoryNodeToDto).ToList(),
                Files = node.Files.Select(file => new FileEntryDto
                {
                    FileName = file.Name,
                    FilePath = file.RelativePath
                }).ToList()
            };
        }

        /// <summary>
        /// Every validation error is thrown inside the try, so it still comes back as a failed
        /// result. The files are handled in two passes: the first checks containment and conflicts
        /// for every file and writes nothing if any name already exists; the second decodes and
        /// writes.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UploadAttachments(UploadAttachmentsRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException(nameof(request));
                }

                if (string.IsNullOrWhiteSpace(request.ProjectName))
                {
                    throw new ArgumentException(t.T(LocalStringKey.Upload_ProjectNameRequired));
                }

                if (string.IsNullOrWhiteSpace(request.TargetDirectory))
                {
                    throw new ArgumentException(t.T(LocalStringKey.Upload_TargetDirectoryRequired));
                }

                if (request.Files == null || request.Files.Count == 0)
                {
                    throw new ArgumentException(t.T(LocalStringKey.Upload_NoFilesProvided));
                }

                var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // TargetDirectory is resolved relative to the project root, and the containment
                // check rejects values such as "../elsewhere" that escape the root.
                var targetDirFull = Path.GetFullPath(Path.Combine(basePath, request.TargetDirectory));
                if (!IsWithinDirectory(basePath, targetDirFull))
                {
                    throw new InvalidOperationException(t.T(LocalStringKey.Upload_TargetOutsideProjectRoot));
                }

                if (!Directory.Exists(targetDirFull))
                {
                    throw new DirectoryNotFoundException(string.Format(t.T(LocalStringKey.Upload_TargetDirectoryNotFound), request.TargetDirectory));
                }

                var conflicts = new List<string>();
                foreach (var file in request.Files)
                {
                    // A FileName containing ".." or an absolute path resolves outside the target
                    // directory and aborts the whole upload before anything is written.
                    var destPath = Path.Combine(targetDirFull, file.FileName);
                    if (!IsWithinDirectory(targetDirFull, destPath))
                    {
                        throw new InvalidOperationException(t.T(LocalStringKey.Upload_TargetOutsideProjectRoot));
                    }

                    if (File.Exists(destPath))
                    {
                        conflicts.Add(file.FileName);
                    }
                }

                if (conflicts.Count > 0)
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Upload_ConflictsAlreadyExist), string.Join(", ", conflicts), request.TargetDirectory)
                    };
                }

                foreach (var file in request.Files)
                {
                    // Decoding happens only in the second pass, so invalid base64 in a later file
                    // throws after earlier files have already been written, and those files stay.
                    // Null content decodes to an empty file.
                    var bytes = Convert.FromBase64String(file.Base64Content ?? string.Empty);
                    var destPath = Path.Combine(targetDirFull, file.FileName);
                    await File.WriteAllBytesAsync(destPath, bytes);
                }

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(t.T(LocalStringKey.Upload_UploadedFilesToDirectory), request.Files.Count, request.TargetDirectory)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Both paths are made full before comparing. The directory prefix gets a trailing
        /// separator so that "/root/app" does not accept "/root/app2/x". A path equal to the
        /// directory also counts, after trailing separators are trimmed. The comparison ignores
        /// case on every platform.
        /// </summary>
        private static bool IsWithinDirectory(string directory, string path)
        {
            var dirFull = Path.GetFullPath(directory);
            var pathFull = Path.GetFullPath(path);
            var prefix = Path.EndsInDirectorySeparator(dirFull) ? dirFull : dirFull + Path.DirectorySeparatorChar;
            return string.Equals(Path.TrimEndingDirectorySeparator(pathFull), Path.TrimEndingDirectorySeparator(dirFull), StringComparison.OrdinalIgnoreCase)
                || pathFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
