/*
 * Handles authenticated coding-workspace requests for a local project checkout: it starts agent
 * chat threads, reads and edits project config values, commits and pushes with git, builds file
 * trees and lists diffs. Calls to the cloud go through `_cloudServiceAccessor`, named by manager
 * and method; local work goes through the git accessor, the directory, architecture and config
 * engines, and `ProjectPathHelper` for the project root. The tree methods write the shared
 * `_global.RootDir` on every call before parsing, so `_global` holds the root of the most recent
 * such request. Config edits change files first and then record a diff on the task, while config
 * reads merge stored project values with that task's diffs. Diff and changed-file listings leave
 * out generated config files, which are `.env` files and `appsettings*.json` under `Services`.
 */
#nullable enable
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text;
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using App.Local.Engines;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Dto;
using Contracts.Dto.Chat.Runner;
using Contracts.Dto.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        private readonly ILogger<CodingManager> _logger;
        private readonly CodeGenEngine _codeGen;
        private readonly DirectoryEngine _directoryEngine;
        private readonly RoslynAccessor _roslyn;
        private readonly SemanticNavigationEngine _semanticNavigationEngine;
        /// <summary>
        /// Solution layout shared by every request: the relative paths are fixed in the
        /// constructor, and `RootDir` is overwritten by each tree method before it is used.
        /// </summary>
        private readonly GlobalSystemContext _global;
        private readonly ArchitectureEngine _architectureEngine;
        private readonly FileSystemAccessor _fileSystemAccessor;
        private readonly ShadcnEngine _shadcnEngine;
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        private readonly LocalUserContextService _userContext;
        private readonly LocalGitRepositoryAccessor _gitAccessor;
        private readonly FileTextEngine _fileTextEngine;
        private readonly SourceControlEngine _sourceControlEngine;
        private readonly PackageManagementEngine _packageEngine;
        private readonly ConfigEngine _configEngine;
        private readonly UnifiedDiffEngine _diffEngine;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly LocalizerFactory _localizerFactory;

        private const int Semantic_MaxOutputLines = 600;
        private const int Semantic_MaxCallStackNodes = 40;
        private const int Semantic_MaxCallStackDepth = 3;
        private const int Semantic_MaxInterfaceImpls = 60;
        private const int Semantic_MaxTypeDefinitions = 15;

        public CodingManager(ILogger<CodingManager> logger, CodeGenEngine codeGen, DirectoryEngine directoryEngine,
            RoslynAccessor roslyn, SemanticNavigationEngine semanticNavigationEngine, ArchitectureEngine architectureEngine,
            FileSystemAccessor fileSystemAccessor, ShadcnEngine shadcnEngine,
            CloudServiceAccessor cloudServiceAccessor, LocalUserContextService userContext,
            LocalGitRepositoryAccessor gitAccessor, FileTextEngine fileTextEngine, SourceControlEngine sourceControlEngine,
            ConfigEngine configEngine,
            UnifiedDiffEngine diffEngine,
            PackageManagementEngine packageEngine,
            IHttpContextAccessor httpContextAccessor,
            LocalizerFactory localizerFactory)
        {
            _logger = logger;
            _codeGen = codeGen;
            _directoryEngine = directoryEngine;
            _roslyn = roslyn;
            _semanticNavigationEngine = semanticNavigationEngine;
            _architectureEngine = architectureEngine;
            _fileSystemAccessor = fileSystemAccessor;
            _shadcnEngine = shadcnEngine;
            _cloudServiceAccessor = cloudServiceAccessor;
            _fileTextEngine = fileTextEngine;
            // The root starts empty and all paths below are relative; they only point at real
            // files once a method sets `RootDir` to a project root.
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
                ReactComponentsRelative = PathUtility.CombineAndNormalize("react-app", "src", "components")
            };
            _userContext = userContext;
            _gitAccessor = gitAccessor;
            _packageEngine = packageEngine;
            // One service, named "Api", is registered with its project file and its
            // Managers/Engines/Accessors/Utilities folders under `Services/App.Api`.
            _global.Services.Add(new ServiceContext("Api", PathUtility.CombineAndNormalize("Services", "App.Api", "App.Api.csproj"))
            {
                ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Managers"),
                EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Engines"),
                AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Accessors"),
                UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Utilities")
            });

            _sourceControlEngine = sourceControlEngine;
            _configEngine = configEngine;
            _diffEngine = diffEngine;
            _httpContextAccessor = httpContextAccessor;
            _localizerFactory = localizerFactory;
        }

        [RequireAuthenticated]
        public async Task<InitiateChatResponseDto> InitiateChat(InitiateCodingChatDto request)
        {

            CreateThreadResponseDto threadResponse = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateThreadResponseDto>("ThreadRunnerManager", "CreateThread", new CreateThreadRequestDto
            {
                ProjectId = request.ProjectId,
                AgentType = AgentType.CodingAgent,
                TaskId = request.TaskId
            });

            // A null cloud reply maps to Success false and an empty ThreadId, so the
            // `Guid.TryParse` below fails and no task link is attempted.
            InitiateChatResponseDto response = new InitiateChatResponseDto
            {
                Success = threadResponse?.Success ?? false,
                ThreadId = threadResponse?.ThreadId ?? string.Empty,
                Message = threadResponse?.Message,
                IsOutOfTokens = threadResponse?.IsOutOfTokens ?? false
            };

            // The task link is attempted only when a task id was given and a thread was created.
            // Its result is not inspected, so the response reflects only thread creation.
            if (request.TaskId.HasValue && Guid.TryParse(response.ThreadId, out var threadId))
            {
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "TaskManager",
                    "AddThreadToTask",
                    new AddThreadToTaskRequestDto
                    {
                        ProjectId = request.ProjectId,
                        ThreadId = threadId,
                        TaskId = request.TaskId.Value
                    }
                );
            }

            return response;
        }

        [RequireAuthenticated]
        public async Task<GetAllConfigsResponseDto> GetAllConfigsAsync(GetAllConfigsRequestDto request)
        {
            // The result is not null-checked, so a null project or a null `ConfigValues` makes the
            // next step throw.
            ProjectFullDto project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                "ProjectManager",
                "GetProjectFull",
                new ProjectIdDto
                {
                    ProjectId = request.ProjectId
                }
            );

            // Keys are (Name, Type), so one name may appear once per type; two stored values with
            // the same pair make `ToDictionary` throw. Secret values are blanked to null here and
            // only `SecretId` is passed on.
            var configMap = project.ConfigValues.ToDictionary(c => (c.Name, c.Type), c => new ConfigItemDto
            {
                Name = c.Name,
                Value = c.IsSecret ? null : c.Value,
                Type = c.Type,
                IsSecret = c.IsSecret,
                SecretId = c.SecretId,
                Description = c.Description
            });

            // `Guid.Parse` throws when a non-blank TaskId is not a valid GUID, so this case fails
            // the call rather than being skipped.
            if (!string.IsNullOrWhiteSpace(request.TaskId))
            {
                PlannedTaskDto task = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>(
                    "TaskManager",
                    "GetTask",
                    new TaskRequestDto
                    {
                        ProjectId = request.ProjectId,
                        TaskId = Guid.Parse(request.TaskId)
                    }
                );

                if (task.ConfigDiffs != null)
                {
                    // Diffs are applied in list order, and a later diff for the same key overrides
                    // an earlier one. Example: stored A/String=1 and B/String=2, with diffs Update
                    // A to 5 and then Delete B, give a single item, A=5.
                    foreach (var diff in task.ConfigDiffs)
                    {
                        var key = (diff.Value.Name, diff.Value.Type);
                        switch (diff.Operation)
                        {
                            // Add and Update behave the same way: they insert or overwrite the
                            // key, with secret values blanked just as they are for stored values.
                            case ConfigDiffOperation.Add:
                            case ConfigDiffOperation.Update:
                                configMap[key] = new ConfigItemDto
                                {
                                    Name = diff.Value.Name,
                                    Value = diff.Value.IsSecret ? null : diff.Value.Value,
                                    Type = diff.Value.Type,
                                    IsSecret = diff.Value.IsSecret,
                                    SecretId = diff.Value.SecretId,
                                    Description = diff.Value.Description
                                };
                                break;
                            case ConfigDiffOperation.Delete:
                                // `Remove` on a key that is not present is a no-op, so deleting an
                                // unknown config does not fail.
                                configMap.Remove(key);
                                break;
                        }
                    }
                }
            }

            var configs = configMap.Values.ToList();

            return new GetAllConfigsResponseDto
            {
                Configs = configs
            };
        }

        [RequireAuthenticated]
        public async Task<OperationResultDto> UpdateConfigAsync(UpdateConfigRequestDto request)
        {
            var localizer = await _localizerFactory.CreateAsync();
            // 1. Retrieve the project AND all current config values.
            var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull",
                new ProjectIdDto { ProjectId = request.ProjectId });

            // The project name fetched from the cloud selects the local checkout whose files are
            // changed below.
            var projectRootPath = ProjectPathHelper.GetProjectRoot(project.Name);

            var existingConfig = project.ConfigValues?
                .FirstOrDefault(c => c.Name == request.Name && c.Type == request.Type);

            // A null description in the request keeps the one already stored for the same name and
            // type, if there is one.
            var configDescription = request.Description ?? existingConfig?.Description;
            // The metadata carries no value, so each engine call below gets the value, if any, as
            // a separate argument.
            var configMetadata = new ConfigValue(request.Name, request.Type, null, request.IsSecret, null, configDescription);
            // The raw secret is kept apart here because `valueToStore` is cleared for secrets
            // further down, and the task diff still needs it.
            var secretValue = request.IsSecret ? request.Value : null;
            var valueToStore = request.Value;

            // Enum values are stored in a .env-safe form.
            if (request.Type == ConfigType.Enum)
            {
                valueToStore = EnvStringConverter.ToEnvSafeString(valueToStore);
            }

            // 2. Perform the ACTUAL file modification.
            //    This writes the new `appsettings.*.json` and other files, which creates
            //    the "current state" of the branch that we want to diff against.
            if (request.Operation == ConfigDiffOperation.Delete)
            {
                // Delete also clears `valueToStore`, so the recorded diff has no ConfigValue even
                // for a config that is not secret.
                _configEngine.DeleteConfigKeyFromFiles(projectRootPath, configMetadata);
                valueToStore = null;
            }
            else if (request.IsSecret)
            {
                // A secret is written to the files with a null value, so only its key ends up on
                // disk; the actual value travels only in the task diff's SecretValue.
                _configEngine.SetConfigValueInFiles(projectRootPath, configMetadata, null);
                _configEngine.UpsertConfigKeyInFiles(projectRootPath, configMetadata);
                valueToStore = null;
            }
            else
            {
                _configEngine.SetConfigValueInFiles(projectRootPath, configMetadata, valueToStore);
                _configEngine.UpsertConfigKeyInFiles(projectRootPath, configMetadata);
            }

            // 3. If this is for a task, record the `ConfigDiff` now that the files are modified.
            if (request.TaskId.HasValue && request.TaskId.Value != Guid.Empty)
            {
                var addConfigDiffRequest = new AddConfigDiffToTaskRequestDto
                {
                    ProjectId = request.ProjectId,
                    TaskId = request.TaskId.Value,
                    Operation = request.Operation,
                    ConfigName = request.Name,
                    Description = configDescription,
                    Type = request.Type,
                    ConfigValue = request.IsSecret ? null : valueToStore,
                    SecretValue = request.IsSecret && request.Operation != ConfigDiffOperation.Delete ? secretValue : null,
                    IsSecret = request.IsSecret,
                };

                // If recording fails, the file changes from step 2 stay on disk and the caller
                // gets a failure result, with the cloud message or the exception message.
                try
                {
                    var diffResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "TaskManager",
                        "AddConfigDiffToTask",
                        addConfigDiffRequest
                    );
                    if (diffResult?.Success != true)
                    {
                        return new OperationResultDto { Success = false, Message = diffResult?.Message };
                    }
                }
                catch (Exception ex)
                {
                    // A config diff that could not be recorded on the task fails the update.
                    return new OperationResultDto { Success = false, Message = ex.Message };
                }
            }

            // Success carries a localized message; wrapping it in `Task.FromResult` and awaiting
            // it just yields the same object.
            return await Task.FromResult(new OperationResultDto
            {
                Success = true,
                Message = localizer.T(LocalStringKey.Coding_ConfigUpdated)
            });
        }

        [RequireAuthenticated]
        public async Task<OperationResultDto> CommitAndPushChanges(CommitChangesRequestDto request)
        {
            var localizer = await _localizerFactory.CreateAsync();
            // Every failure in this block, including a null request, a missing user id and git
            // errors, comes back as a failure result whose message is the exception text instead
            // of being thrown.
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException(nameof(request));
                }

                string basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);

                if (!_userContext.UserId.HasValue)
                {
                    throw new InvalidOperationException(localizer.T(LocalStringKey.Coding_AuthenticatedUserNotFoundForCommit));
                }

                // The user record is fetched before anything is staged, because its
                // `GiteaUsername` is the push credential used with the stored git password.
                var userDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
                    "UserManager",
                    "GetUserByIdAsync",
                    new UserIdDto { UserId = _userContext.UserId.ToString() }
                );

                var password = await _sourceControlEngine.GetUserGitPassword(_userContext.UserId.Value);

                // Every working-tree change but the generated config files is staged and committed before any push is attempted.
                _gitAccessor.StageAll(basePath, leaveOutGeneratedConfig: true);
                _gitAccessor.Commit(basePath, request.CommitMessage, request.AuthorName, request.AuthorEmail);

                // With no stored password the commit stays local, no push happens, and the method
                // still reports success.
                if (!string.IsNullOrWhiteSpace(password))
                {
                    // The push targets whichever branch is currently checked out at the project
                    // root when this line runs.
                    _gitAccessor.Push(basePath,
                        _gitAccessor.GetCurrentBranch(basePath),
                        userDto.GiteaUsername,
                        password);
                }
    

                return new OperationResultDto
                {
                    Success = true,
                    Message = localizer.T(LocalStringKey.Coding_ChangesCommittedSuccessfully),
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
        [RequireAuthenticated]
        public async Task<FileTreeDirectoryDto> GetProjectFileTreeAsync(GetProjectFileTreeRequestDto request)
        {
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            // Setting the root on the shared context has to happen before
            // `AddOptionalLocalProjectIfExists`, which receives that context.
            _global.RootDir = basePath;
            AddOptionalLocalProjectIfExists(_global);
            // 1. Build the raw file tree from the file system
            var globalDir = _directoryEngine.ParseDirectory(basePath, basePath);
            var rawFileTree = _architectureEngine.GetDtoFromDirectory(globalDir);

            // 2. Get the map of changed files from Git
            var changedFilesMap = _gitAccessor.GetChangedFileMap(basePath);

            // 3. Mark the changed files
            var markedFileTree = _architectureEngine.MarkChangeFiles(rawFileTree, changedFilesMap);

            return markedFileTree;
        }

        [RequireAuthenticated]
        public async Task<FileTreeDirectoryDto> GetProjectFileTreeAtAsync(GetProjectFileTreeAtRequestDto request)
        {
            var rootProjectPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            _global.RootDir = rootProjectPath;
            AddOptionalLocalProjectIfExists(_global);

            // `GetFullPath` resolves segments such as "..", so a BaseDirectory like "../other"
            // ends up outside the root and is caught by the check below.
            var submoduleRoot = !string.IsNullOrWhiteSpace(request.BaseDirectory)
                ? Path.GetFullPath(Path.Combine(rootProjectPath, request.BaseDirectory))
                : rootProjectPath;

            // Maintain root context enforcement
            if (!submoduleRoot.StartsWith(rootProjectPath, StringComparison.OrdinalIgnoreCase))
            {
                // A path that does not start with the root, compared without case, falls back to
                // the whole project instead of returning an error.
                submoduleRoot = rootProjectPath;
            }

            // Only the subtree under `submoduleRoot` is scanned, but paths stay relative to the
            // project root, and git changes come from that root too, so marking still matches.
            var globalDir = _directoryEngine.ParseDirectory(submoduleRoot, rootProjectPath);
            var rawFileTree = _architectureEngine.GetDtoFromDirectory(globalDir);
            var changedFilesMap = _gitAccessor.GetChangedFileMap(rootProjectPath);
            var markedFileTree = _architectureEngine.MarkChangeFiles(rawFileTree, changedFilesMap);

            return markedFileTree;
        }

        [RequireAuthenticated]
        public async Task<GetStructuredPlainTextFileTreeResponseDto> GetStructuredPlainTextFileTreeAt(GetProjectFileTreeAtRequestDto request)
        {
            // Uses the same root-bounding rule as `GetProjectFileTreeAtAsync`, but it neither
            // touches `_global` nor marks git changes, and it reports a missing directory instead
            // of throwing.
            var localizer = await _localizerFactory.CreateAsync();
            var baseProjectPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            string submoduleRoot;

            if (!string.IsNullOrWhiteSpace(request.BaseDirectory))
            {
                submoduleRoot = Path.GetFullPath(Path.Combine(baseProjectPath, request.BaseDirectory));
                if (!submoduleRoot.StartsWith(baseProjectPath, StringComparison.OrdinalIgnoreCase))
                {
                    submoduleRoot = baseProjectPath;
                }
            }
            else
            {
                submoduleRoot = baseProjectPath;
            }

            if (!Directory.Exists(submoduleRoot))
            {
                // Returns an empty tree and a localized not-found message that includes the
                // requested BaseDirectory, or an empty string when none was given.
                return new GetStructuredPlainTextFileTreeResponseDto
                {
                    PlainTextTree = string.Empty,
                    Message = string.Format(localizer.T(LocalStringKey.Coding_FileNotFoundVerifyPath), request.BaseDirectory ?? string.Empty)
                };
            }

            var rootNode = _directoryEngine.ParseDirectory(submoduleRoot, baseProjectPath);
            var sb = new StringBuilder();
            // The output is rooted at "/" whatever subdirectory was chosen, and children start at
            // depth 1, meaning four spaces of indent.
            sb.AppendLine("/");
            RenderTree(rootNode, 1);

            // Each level lists subdirectories first, ordered by RelativePath and followed by their
            // own contents, then files ordered by Name. Example: a root holding folder src with
            // a.cs, plus README.md, gives "/", "    src/", "        a.cs", "    README.md".
            void RenderTree(DirectoryNode? node, int depth)
            {
                if (node == null) return;
                string indent = new string(' ', depth * 4);

                foreach (var sub in node.Subdirectories.OrderBy(d => d.RelativePath))
                {
                    sb.AppendLine($"{indent}{sub.Name}/");
                    RenderTree(sub, depth + 1);
                }

                foreach (var file in node.Files.OrderBy(f => f.Name))
                {
                    sb.AppendLine($"{indent}{file.Name}");
                }
            }

            return new GetStructuredPlainTextFileTreeResponseDto
            {
                PlainTextTree = sb.ToString().TrimEnd()
            };
        }

        [RequireAuthenticated]
        public async Task<FileTreeDirectoryDto> GetProjectFileTreeFocusedAsync(GetProjectFileTreeRequestDto request)
        {
            var basePath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            _global.RootDir = basePath;
            AddOptionalLocalProjectIfExists(_global);

            // The Roslyn workspace is prepared for the solution at `Services/Services.sln` under
            // the root just set. This has to follow the `RootDir` assignment, because the full
            // solution path is built from it.
            await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());

            var globalDirectory = _directoryEngine.ParseDirectory(basePath, basePath);
            // Unlike the plain tree, this one is shaped by the architecture model built from the
            // parsed directory and the solution layout in `_global`, and it is then marked with
            // git changes in the same way.
            var architectureModel = _architectureEngine.GetArchitectureModelFromDirectory(globalDirectory, _global);
            // 2. Build the 'Flavored' tree from architecture model
            var rawFileTree = _architectureEngine.GetProjectFileTreeFromArchitectureModel(
                architectureModel,
                basePath);

            // 3. Get the map of changed files from Git
            var changedFilesMap = _gitAccessor.GetChangedFileMap(basePath);

            // 4. Mark the changed files using the method to update the DTO tree
            var markedFileTree = _architectureEngine.MarkChangeFiles(rawFileTree, changedFilesMap);

            return markedFileTree;
        }


        /// <summary>
        /// Decides whether a changed path is a generated config file and should stay out of diff
        /// listings. Separators are normalised and case is ignored, so
        /// "Services\App.Api\appsettings.Development.json" becomes
        /// "services/app.api/appsettings.development.json" and matches.
        /// </summary>
        private static bool IsGeneratedConfigFileDiff(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            var normalized = relativePath.Replace('\\', '/').TrimStart('/');
            var lower = normalized.ToLowerInvariant();
            var fileName = lower.Split('/').LastOrDefault() ?? string.Empty;

            // Only the root `.env` and `react-app/.env` match; a `.env` in any other folder is
            // still listed.
            if (lower == ".env" || lower == "react-app/.env")
            {
                return true;
            }

            // Any `appsettings*.json` file anywhere under `services/` matches, at any depth.
            if (lower.StartsWith("services/") && fileName.StartsWith("appsettings") && fileName.EndsWith(".json"))
            {
                return true;
            }

            return false;
        }



        /// <summary>
        /// Resolves the local project root: a non-blank name wins without any cloud call, and
        /// otherwise a non-empty id is looked up to get the name. When neither gives a name, it
        /// throws ArgumentException.
        /// </summary>
        private async Task<string> ResolveProjectRootAsync(string? projectName, Guid? projectId)
        {
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                return ProjectPathHelper.GetProjectRoot(projectName);
            }

            if (projectId.HasValue && projectId.Value != Guid.Empty)
            {
                var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                    "ProjectManager",
                    "GetProjectFull",
                    new ProjectIdDto { ProjectId = projectId.Value }
                );

                if (!string.IsNullOrWhiteSpace(project?.Name))
                {
                    return ProjectPathHelper.GetProjectRoot(project.Name);
                }
            }

            throw new ArgumentException("Project name is required.", nameof(projectName));
        }

        [RequireAuthenticated]
        public async Task<GetDiffsResponseDto> GetCurrentDiffs(GetDiffsRequestDto request)
        {
            var projectRoot = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);

            var diffs = _gitAccessor.GetDiff(projectRoot);
            // Generated config files are dropped from the git diff, and the config changes come
            // instead from the task's recorded config diffs below.
            diffs.FileDiffs = diffs.FileDiffs
                .Where(d => !IsGeneratedConfigFileDiff(d.RelativePath))
                .ToList();
            diffs.ConfigDiffs = await GetTaskConfigDiffs(request.ProjectId, request.TaskId);

            return await Task.FromResult(diffs);
        }

        [RequireAuthenticated]
        public async Task<ListChangedFilesResponseDto> ListChangedFiles(ListChangedFilesRequestDto request)
        {
            var projectRoot = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);
            var changedFileMap = _gitAccessor.GetChangedFileMap(projectRoot);

            // Sorted by path with case ignored, then filtered, so the order stays the same whether
            // or not generated config files were changed.
            var response = new ListChangedFilesResponseDto
            {
                ChangedFiles = changedFileMap
                    .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Where(kvp => !IsGeneratedConfigFileDiff(kvp.Key))
                    .Select(kvp => new ChangedFileDto
                    {
                        RelativePath = kvp.Key,
                        DiffType = kvp.Value
                    })
                    .ToList()
            };

            response.ConfigDiffs = await GetTaskConfigDiffs(request.ProjectId, request.TaskId);
            return await Task.FromResult(response);
        }
    }
}
