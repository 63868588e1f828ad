/*
 * Handles the project lifecycle for the local manager: it creates a project backed by a new Gitea
 * repository, reads one environment's full configuration, changes an environment's hosting tier,
 * and deletes a project with its cloud and local resources. Creation runs a fixed sequence:
 * validate the name, check the local folder, fetch the user, create the remote repository, verify
 * access (deleting the repository if that fails), clone, copy a starter kit, rewrite package
 * metadata, commit and push, then register the project in the cloud. The tier-change and delete
 * flows both fetch provisioning info from the cloud ProjectManager service and write the changed
 * project back through UpdateProjectInfo. Each public operation builds a localizer first. Most
 * failures come back as DTOs with Success false, while a missing project, environment or
 * provisioning info throws instead.
 */
using System.Text.Json.Nodes;
using Serilog;
using App.Local.Accessors;
using App.Local.Engines;
using Contracts.Domain.Enums;
using App.Local.Utilities;
using Contracts.Domain;
using Contracts.Domain.Exceptions;
using Contracts.Dto;
using Contracts.Dto.Environments;
using App.ServiceInvoker;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.Resources;
using App.Local.Utilities.I18n;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    [RequireAuthenticated]
    public async Task<CreateProjectResponseDto> CreateLocalProject(CreateLocalProjectRequestDto dto)
    {
        // Every localized failure message below comes from this localizer, so it is built before
        // any validation runs.
        var t = await _localizerFactory.CreateAsync();

        // Validation
        if (string.IsNullOrWhiteSpace(dto.ProjectName))
        {
            // A blank name stops here, before the workspace lookup, the disk check or any remote
            // call, so there is nothing to undo.
            return new CreateProjectResponseDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Common_ProjectNameRequired)
            };
        }


        // 2. Resolve workspace (Gitea org) and create Gitea repository
        WorkspaceDto? workspace = await GetWorkspaceByIdAsync(dto.WorkspaceId);

        // The normalized name becomes the repo slug, the local folder, the package names and the
        // cloud record's Name. The raw ProjectName is only used as UserFriendlyName and in
        // messages, so two display names that normalize to the same safe name collide on one
        // folder and one repository.
        var safeProjectName = ProjectNameNormalizer.ToSafeName(dto.ProjectName);
        var repoSlug = safeProjectName;

        var projectRoot = ProjectPathHelper.GetProjectRoot(repoSlug);

        // A leftover local folder blocks creation before any remote repository exists, so this
        // early return needs no cleanup.
        if (Directory.Exists(projectRoot))
        {
            return new CreateProjectResponseDto
            {
                Success = false,
                Message = string.Format(t.T(LocalStringKey.Project_LocalProjectAlreadyExists), dto.ProjectName)
            };
        }

        // The user record supplies the Gitea username used for the visibility check, the clone and
        // the push, plus the name and email written into package.json's author.
        var user = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto>(
            serviceName: "UserManager",
            methodName: "GetUserByIdAsync",
            payload: new UserIdDto { UserId = _userContextService.UserId.ToString() },
            handleResponse: false
        );

        // This return fills ErrorMessage rather than Message, unlike the other early returns in
        // this method. It happens before the remote repository is created.
        if (string.IsNullOrWhiteSpace(user.GiteaUsername))
        {
            return new CreateProjectResponseDto
            {
                Success = false,
                ErrorMessage = t.T(LocalStringKey.Project_GiteaUsernameNotConfigured)
            };
        }

        // The repository is created under the workspace's Gitea organization with the safe slug as
        // its name. A null description becomes an empty string.
        var repoResult = await _sourceControlEngine.CreateRemoteRepoAsync(new CreateRepoRequestDto
        {
            Owner = workspace.GiteaOrgName,
            RepoName = repoSlug,
            UserId = _userContextService.UserId!.Value,
            Description = dto.ProjectDescription ?? string.Empty
        });

        // A result flagged as successful but carrying no Repository is also treated as a failure.
        // The engine's own message takes priority over the generic localized text.
        if (!repoResult.Success || repoResult.Repository is null)
        {
            return new CreateProjectResponseDto
            {
                Success = false,
                Message = repoResult.Message ?? t.T(LocalStringKey.Project_RepoCreationFailedTryAgain)
            };
        }

        var giteaRepo = repoResult.Repository!;

        // 3. Clone the Gitea repository
        // giteaRepo.Owner.UserName yields org name in json lowercased, use workspace.GiteaOrgName to stay consistent
        var remoteUrl = $"{_appConfiguration.GiteaHostUrl.TrimEnd('/')}/{workspace.GiteaOrgName}/{giteaRepo.Name}.git";

        // The visibility check runs with the user's git password and a two-second limit. An
        // unsuccessful result is turned into an exception inside the lambda, so a thrown error and
        // a failed check both reach the one catch below and become a Failure result.
        OperationResultDto repoAvailabilityResult;
        try
        {
            repoAvailabilityResult = await _sourceControlEngine.WithValidGitPassword<OperationResultDto>(
                user.Id,
                async gitPasswordForAvailabilityCheck =>
                {
                    var visibilityResult = await _sourceControlEngine.VerifyRemoteRepoVisibleToUserAsync(
                        workspace.GiteaOrgName,
                        giteaRepo.Name,
                        user.GiteaUsername,
                        gitPasswordForAvailabilityCheck,
                        TimeSpan.FromSeconds(2));

                    if (!visibilityResult.Success)
                    {
                        throw new InvalidOperationException(visibilityResult.Message);
                    }

                    return visibilityResult;
                });
        }
        catch (Exception ex)
        {
            repoAvailabilityResult = OperationResultDto.Failure(ex.Message);
        }

        // From this point the remote repository exists. If access cannot be verified, it is
        // deleted by workspace id and repo name. The method then throws rather than returning a
        // DTO, and the message carries both the availability error and the cleanup outcome.
        if (!repoAvailabilityResult.Success)
        {
            var cleanupResult = await _sourceControlEngine.DeleteRemoteRepoAsync(new DeleteRepoRequestDto
            {
                WorkspaceId = workspace.WorkspaceId,
                RepoName = giteaRepo.Name
            });

            throw new InvalidOperationException(
                $"Project creation aborted because Git repository access verification failed after remote repository creation. " +
                $"WorkspaceId={workspace.WorkspaceId}; RepoOwner={workspace.GiteaOrgName}; RepoName={giteaRepo.Name}; CleanupSucceeded={cleanupResult.Success}; " +
                $"AvailabilityError={repoAvailabilityResult.Message}; CleanupError={cleanupResult.Message}");
        }

        // The clone URL is the configured host with its trailing slash trimmed, then the
        // organization and repo name. For example, host "h/", organization "o" and repo "r" give
        // "h/o/r.git". Using the workspace organization name keeps the URL consistent with the
        // names used to create and verify the repository.
        await _sourceControlEngine.WithValidGitPassword(
            _userContextService.UserId!.Value,
            async pw =>
            {
                _localGitAccessor.CloneRepository(remoteUrl, projectRoot, user.GiteaUsername, pw);
                return true;
            });

        // 4. Copy starter kit into newly cloned repository
        // Desktop Electron mode is a first-class starter kit: no post-copy patching step.
        var starterKitPath = dto.CreateDesktopElectronProject
            ? _appConfiguration.DesktopStarterKitPath
            : _appConfiguration.StarterKitPath;
        // The desktop flag picks DesktopStarterKitPath, and any other request picks
        // StarterKitPath. The kit is copied into the fresh clone so that the initial commit below
        // contains it.
        _sourceControlEngine.CopyStarterKitToRepo(projectRoot, starterKitPath);

        // 4b. Update react-app/package.json (and manifest) with project-specific metadata
        string metadataFilePath;
        // The rewrite only happens when package.json exists and parses to a JSON object. Any
        // exception, including malformed JSON, is swallowed, so the project keeps the kit's
        // original values.
        try
        {
            metadataFilePath = Path.Combine(projectRoot, "react-app", "package.json");
            if (File.Exists(metadataFilePath))
            {
                var packageJsonText = await File.ReadAllTextAsync(metadataFilePath);
                if (JsonNode.Parse(packageJsonText) is JsonObject packageJson)
                {
                    // name is always replaced with the safe name. productName is only set for
                    // desktop projects.
                    packageJson["name"] = safeProjectName;
                    if (dto.CreateDesktopElectronProject)
                    {
                        packageJson["productName"] = safeProjectName;
                    }
                    packageJson["description"] = dto.ProjectDescription ?? string.Empty;

                    // An existing author object keeps any other fields it has, while name, email
                    // and url are overwritten. A missing author, or one written as a plain string,
                    // is replaced by a new object.
                    var author = packageJson["author"] as JsonObject ?? new JsonObject();
                    author["name"] = user.Name ?? string.Empty;
                    author["email"] = user.Email ?? string.Empty;
                    author["url"] = "https://www.studio.example";
                    packageJson["author"] = author;

                    await File.WriteAllTextAsync(metadataFilePath, packageJson.ToJsonString(new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true }));

                    // The lock file names the package too; left as the kit's, npm rewrites it on the
                    // first install and the working tree shows a change nobody made.
                    var lockPath = Path.Combine(projectRoot, "react-app", "package-lock.json");
                    if (File.Exists(lockPath) && JsonNode.Parse(await File.ReadAllTextAsync(lockPath)) is JsonObject lockJson)
                    {
                        lockJson["name"] = safeProjectName;
                        // npm lock files repeat the root package under the packages entry whose
                        // key is empty. That entry is renamed only when it exists as an object.
                        if (lockJson["packages"]?[""] is JsonObject rootPackage) rootPackage["name"] = safeProjectName;
                        // The lock file is written with relaxed escaping, indentation and a
                        // trailing newline. This keeps HTML-sensitive characters literal instead
                        // of escaping them, so a later npm install is less likely to reformat the
                        // file.
                        await File.WriteAllTextAsync(lockPath, lockJson.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n");
                    }
                }
            }
        }
        catch
        {
            // Best-effort; don't fail creation for metadata update issues
        }

        // Update public/site.webmanifest if present
        try
        {
            // The manifest has its own try block, so a failed package.json rewrite does not skip
            // this step.
            metadataFilePath = Path.Combine(projectRoot, "react-app", "public", "site.webmanifest");
            if (File.Exists(metadataFilePath))
            {
                var manifestText = await File.ReadAllTextAsync(metadataFilePath);
                if (JsonNode.Parse(manifestText) is JsonObject manifest)
                {
                    manifest["name"] = safeProjectName;
                    manifest["short_name"] = safeProjectName;
                    // Unlike in package.json, a null description is not replaced with an empty
                    // string here.
                    manifest["description"] = dto.ProjectDescription;

                    await File.WriteAllTextAsync(metadataFilePath, manifest.ToJsonString(new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true }));
                }
            }
        }
        catch
        {
            // Best-effort
        }

        // 6. Commit & push changes with initial commit
        try
        {
            // The password is fetched directly here rather than through WithValidGitPassword.
            // Staging, committing with a fixed author identity and pushing to main without a force
            // lease all share one catch, and any failure becomes PushInitialCommitFailed with the
            // exception text.
            var currentUserPasswordForGitOps = await _sourceControlEngine.GetUserGitPassword(user.Id);
            _localGitAccessor.StageAll(projectRoot);
            var sha = _localGitAccessor.Commit(projectRoot, "Initial StarterKit commit", "ZensaVex Studio", "noreply@studio.example");
            _localGitAccessor.Push(projectRoot, "main", username: user.GiteaUsername, password: currentUserPasswordForGitOps, forceLease: false);
        }
        catch (Exception ex)
        {
            return new CreateProjectResponseDto
            {
                Success = false,
                ErrorMessage = string.Format(t.T(LocalStringKey.Project_PushInitialCommitFailed), ex.Message)
            };
        }

        // 7. Call cloud to persist project
        var createResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateProjectResponseDto>(
            serviceName: "ProjectManager",
            methodName: "CreateNewProject",
            payload: new CreateProjectRequestDto
            {
                WorkspaceId = dto.WorkspaceId,
                Name = repoSlug,
                UserFriendlyName = dto.ProjectName,
                Description = dto.ProjectDescription ?? string.Empty,
                RepoName = giteaRepo.Name,
                GiteaRepoOwner = workspace.GiteaOrgName,
                IsDesktopElectronProject = dto.CreateDesktopElectronProject,
                UseVersionFlow = dto.UseVersionFlow
            },
            handleResponse: false
        );

        // A null response, an unsuccessful one, or one with no Project all count as failure. The
        // message falls back from Message to ErrorMessage to the localized default.
        if (createResult is null || !createResult.Success || createResult.Project is null)
        {
            return new CreateProjectResponseDto
            {
                Success = false,
                Message = createResult?.Message ?? createResult?.ErrorMessage ?? t.T(LocalStringKey.Project_FailedToCreateProject)
            };
        }

        // 8. Return success with the project returned by the cloud
        return new CreateProjectResponseDto
        {
            Success = true,
            Project = createResult.Project
        };

    }

    /// <summary>
    /// Returns the canonical environment-based structure for the project,
    /// including shared resource names and per-environment metadata.
    /// </summary>
    [RequireAuthenticated]
    public async Task<FullEnvironmentInfoDto> GetFullEnvironmentConfigAsync(GetEnvironmentConfigRequestDto dto)
    {
        // Everything returned comes from the resolved project and its matched environment. Nothing
        // is fetched from Azure here.
        var t = await _localizerFactory.CreateAsync();

        var project = await GetProjectByIdAsync(dto.ProjectId)
                          ?? throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));

        // The environment name is matched exactly and case-sensitively. If no environment matches,
        // the method throws instead of returning an empty DTO.
        var env = project.Environments.FirstOrDefault(e => e.Name == dto.EnvironmentName)
                  ?? throw new Exception(string.Format(t.T(LocalStringKey.Project_EnvironmentNotFound), dto.EnvironmentName));

        // Combine everything into the full DTO
        var info = new FullEnvironmentInfoDto
        {
            ProjectName = project.Name,
            EnvironmentName = env.Name,
            CommitSha = env.CommitSha,

            // Supabase (per-environment)
            SupabaseProjectName = env.SupabaseProjectName,
            SupabaseProjectRef = env.SupabaseProjectRef,
            SupabasePort = env.SupabasePort,
            SupabaseHost = env.SupabaseHost,

            AzureAppServicePlanName = env.AzureAppServicePlanName,
            AzureAppServicePlanId = env.AzureAppServicePlanId,
            AzureAppServicePlanSku = env.AzureAppServicePlanSku,

            AzureAppServiceName = env.AzureAppServiceName,
            AzureAppServiceUrl = env.AzureAppServiceUrl,

            AzureStaticWebAppName = env.AzureStaticWebAppName,
            AzureStaticWebAppUrl = env.AzureStaticWebAppUrl,
            AzureStaticWebAppSku = env.AzureStaticWebAppSku,

            IssueMessage = env.IssueMessage,

            // Config values (copy so caller can't mutate project's list)
            ConfigValues = env.ConfigValues != null
                ? env.ConfigValues.Select(c => new ConfigValueDto(c.Name, c.Type, c.Value, c.IsSecret, c.SecretId, c.Description)).ToList()
                : [],

        };

        // A null ConfigValues on the environment yields an empty list, never null.
        return info;
    }

    /// <summary>
    /// Resolves the project, runs a tier sanity check on the requested resource,
    /// and then performs the Azure SKU change.
    /// </summary>
    [RequireAuthenticated]
    public async Task<EnvironmentOperationProgressDto> UpdateEnvironmentResourceSkuAsync(UpdateEnvironmentResourceSkuRequestDto dto)
    {
        // The environment name is matched exactly, as in GetFullEnvironmentConfigAsync, and a
        // missing project or environment throws.
        var t = await _localizerFactory.CreateAsync();

        var project = await GetProjectByIdAsync(dto.ProjectId) ?? throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));
        var env = project.Environments.FirstOrDefault(e => e.Name == dto.EnvironmentName)
                  ?? throw new Exception(string.Format(t.T(LocalStringKey.Project_EnvironmentNotFound), dto.EnvironmentName));

        // The ZensaVex Cloud tier goes to the cloud resize service and skips the Azure SKU policy
        // and token steps. Parsing trims the value and ignores case, and Enum.TryParse also
        // accepts a numeric string.
        if (dto.ResourceKey == "zensavexCloudApp")
        {
            // The tier string is trimmed and parsed ignoring case, so a value with surrounding
            // spaces or different casing still resolves. An empty value, or one that names no
            // tier, throws before any cloud call.
            if (string.IsNullOrWhiteSpace(dto.Sku) || !Enum.TryParse<ZensaVexCloudTier>(dto.Sku.Trim(), true, out var zensaVexTier))
            {
                throw new Exception("Invalid ZensaVex Cloud tier.");
            }

            // This is the only cloud call in this file made with handleResponse true.
            var zensaVexResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                serviceName: "ZensaVexCloudManager",
                methodName: "ResizeZensaVexCloudEnvironmentAsync",
                payload: new ResizeZensaVexCloudEnvironmentRequestDto
                {
                    ProjectId = dto.ProjectId,
                    EnvironmentName = dto.EnvironmentName,
                    TargetTier = zensaVexTier
                },
                handleResponse: true);

            // A null result maps to a fixed, unlocalized message. Across this method, the third
            // argument of SkuUpdateResult is true only on the Azure token failure path.
            return zensaVexResult is null
                ? SkuUpdateResult(false, "Resize failed.", false)
                : SkuUpdateResult(zensaVexResult.Success, zensaVexResult.Message, false);
        }

        // Determine current SKU for sanity-check using raw SKU strings
        var currentSku = dto.ResourceKey switch
        {
            "static" => env.AzureStaticWebAppSku,
            "appserver" => env.AzureAppServicePlanSku,
            _ => throw new Exception(t.T(LocalStringKey.Project_UnknownResourceKey))
        };

        // Tier sanity check
        if (!AzureSkuPolicy.CanTransition(dto.ResourceKey, currentSku, dto.Sku))
        {
            // The switch above has already thrown for any key other than "static" or "appserver".
            // The policy then compares the SKU stored on the environment with the requested one,
            // and a refused transition throws with both values in the message.
            throw new Exception(string.Format(t.T(LocalStringKey.Project_UnsupportedSkuTransition), dto.ResourceKey, currentSku, dto.Sku));
        }

        // Get provisioning info from cloud
        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
            serviceName: "ProjectManager",
            methodName: "GetProjectProvisioningInfoAsync",
            payload: new ProjectIdDto { ProjectId = project.Id },
            handleResponse: false
        ) ?? throw new Exception(t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));

        // The user id is checked only after provisioning info has been fetched. Without it, no
        // Azure token can be requested, so the method returns a failure.
        if (_userContextService.UserId is not { } currentUserId)
        {
            return SkuUpdateResult(false, t.T(LocalStringKey.User_MissingUserContext), false);
        }

        // Acquire Azure token -- guard with a timeout so a stale/expired token
        // doesn't silently hang the entire operation forever.
        var azureTokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(currentUserId, provInfo.AzureTenantId);
        var azureTokenTimeout = Task.Delay(TimeSpan.FromSeconds(20));
        // WhenAny races the token request against a 20-second delay. Whichever task finishes first
        // decides the branch below, and the token task is only awaited when it won.
        var completedTask = await Task.WhenAny(azureTokenTask, azureTokenTimeout);

        string azureAccessToken = string.Empty;
        string tokenError = string.Empty;

        if (completedTask == azureTokenTimeout)
        {
            tokenError = t.T(LocalStringKey.Project_AzureAuthTimedOut);
        }
        else
        {
            (azureAccessToken, tokenError) = await azureTokenTask;
        }

        // A timeout and an error text from the token accessor end the operation the same way, and
        // both are the only failure paths that pass true as the third argument.
        if (!string.IsNullOrWhiteSpace(tokenError))
        {
            return SkuUpdateResult(false, tokenError, true);
        }

        // Whether to stop depends on the permission error text being non-empty.
        var (hasPermissions, permissionError) = await _azureSdkAccessor.CheckSubscriptionCrudPermissions(provInfo.AzureSubscriptionId, azureAccessToken);
        if (!string.IsNullOrWhiteSpace(permissionError))
        {
            return SkuUpdateResult(
                false,
                string.Format(t.T(LocalStringKey.Project_AzureInsufficientPermissionsForSubscription), provInfo.AzureSubscriptionId, permissionError),
                false);
        }

        // After the switch guard, "static" selects the static web app. Any other key reaching here
        // is "appserver" and selects the App Service plan.
        if (dto.ResourceKey == "static")
        {
            await _azureSdkAccessor.UpdateStaticWebAppSkuAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureStaticWebAppName,
                dto.Sku,
                provInfo.AzureTenantId);

            var swa = await _azureSdkAccessor.GetStaticWebAppInfoAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureStaticWebAppName,
                provInfo.AzureTenantId);
            // The SKU is read back from Azure after the update. If Azure reports a blank SKU, the
            // requested value is stored instead, so the environment never ends up with an empty
            // SKU.
            env.AzureStaticWebAppSku = string.IsNullOrWhiteSpace(swa.Sku) ? dto.Sku : swa.Sku;
        }
        else
        {
            await _azureSdkAccessor.UpdateAppServicePlanSkuAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureAppServicePlanName,
                dto.Sku,
                provInfo.AzureTenantId);

            // The read-back queries the app service by its own name and takes the plan SKU
            // reported with it, not the plan resource named in the update.
            var appService = await _azureSdkAccessor.GetAppServiceInfoAsync(
                provInfo.AzureSubscriptionId,
                project.AzureResourceGroupName,
                env.AzureAppServiceName,
                tenantId: provInfo.AzureTenantId);
            env.AzureAppServicePlanSku = string.IsNullOrWhiteSpace(appService.AppServicePlanSku) ? dto.Sku : appService.AppServicePlanSku;
        }

        // Persist shared resource changes
        var persistResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
            serviceName: "ProjectManager",
            methodName: "UpdateProjectInfo",
            payload: project,
            handleResponse: false
        );
        // By now Azure already runs the new tier and the environment object already holds it. A
        // null or unsuccessful result here is reported as a failure to persist the configuration,
        // not as a failed resize.
        if (persistResult?.Success != true)
        {
            return SkuUpdateResult(false, string.Format(t.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), persistResult?.Message), false);
        }

        return SkuUpdateResult(true, t.T(LocalStringKey.Project_TierUpdatedInAzure), false);
    }

    [RequireAuthenticated]
    public async Task<DeleteProjectResultDto> DeleteProjectAsync(DeleteProjectRequestDto dto)
    {
        var t = await _localizerFactory.CreateAsync();

        var result = new DeleteProjectResultDto();

        // Resolve project (source-of-truth project model via ProjectManager).
        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = dto.ProjectId });
        // A project the cloud no longer returns is treated as already deleted, with every flag set
        // to true, so calling delete again still reports success.
        if (project is null)
        {
            result.Success = true;
            result.Message = t.T(LocalStringKey.Project_ProjectAlreadyDeleted);
            result.GiteaRepoDeleted = true;
            result.LocalFilesDeleted = true;
            return result;
        }

        // Retrieve Azure ids
        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
            serviceName: "ProjectManager",
            methodName: "GetProjectProvisioningInfoAsync",
            payload: new ProjectIdDto { ProjectId = project.Id },
            handleResponse: false
        );

        // Missing provisioning info is logged and thrown before any environment or disk cleanup
        // starts.
        if (provInfo is null)
        {
            Log.Error("[DeleteProjectException] Project provisioning info not found for projectId={ProjectId}", project.Id);
            throw new DeleteProjectException(t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound));
        }

        // 1. Cloud + Local cleanup per environment
        var environments = project.Environments?.ToList() ?? [];
        var removeSecrets = new List<string>();

        // Each environment's cleanup stream is drained completely before the next environment
        // starts. Its resource fields are checked only after the stream finishes. An environment
        // whose four resource identifiers are all blank counts as fully cleaned.
        foreach (var env in environments.ToList())
        {
            await foreach (var p in _environmentCleanupEngine.CleanupCloudResourcesForEnvironmentAsync(project, provInfo, env, _userContextService.UserId!.Value))
            {
                // The event stream is currently dropped in this flow.
            }

            if (string.IsNullOrWhiteSpace(env.SupabaseProjectRef)
                && string.IsNullOrWhiteSpace(env.AzureAppServicePlanName)
                && string.IsNullOrWhiteSpace(env.AzureAppServiceName)
                && string.IsNullOrWhiteSpace(env.AzureStaticWebAppName))
            {
                removeSecrets.Add(env.Name);
            }
        }

        // Fully cleaned environments lose their locally stored secret, keyed by user id, project
        // id and environment name, and are removed from the project. Environments that still hold
        // a resource stay on it.
        foreach (var envName in removeSecrets)
        {
            SecureLocalStorage.RemoveProjectEnvironmentSecret(_userContextService.UserId!.Value.ToString(), project.Id, envName);
            var envDto = project.Environments.FirstOrDefault(e => e.Name == envName);
            if (envDto is not null)
            {
                project.Environments.Remove(envDto);
            }
        }

        // The trimmed project is written back before the resource-group step. This call's result
        // is not inspected, so deletion continues regardless.
        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
            serviceName: "ProjectManager",
            methodName: "UpdateProjectInfo",
            payload: project,
            handleResponse: false
        );

        // 2. Resource-group-level cleanup (the core invariant)
        await _environmentCleanupEngine.CleanupAzureResourceGroupIfUnusedAsync(project, provInfo);

        // 3. Clean up local repo on disk
        try
        {
            // The local path comes from project.Name, which at creation is the same safe slug used
            // for the folder.
            var localRepoPath = ProjectPathHelper.GetProjectRoot(project.Name);
            // A folder that is already gone counts as deleted. The inner catch records failures of
            // the delete itself, and the outer catch records failures while resolving or checking
            // the path. Both set LocalFilesError.
            if (!Directory.Exists(localRepoPath))
            {
                result.LocalFilesDeleted = true;
            }
            else
            {
                try
                {
                    RepositoryCleanupEngine.DeleteRepository(localRepoPath);
                    result.LocalFilesDeleted = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[DeleteProjectException] Error deleting local repo path {LocalRepoPath}", localRepoPath);
                    result.LocalFilesDeleted = false;
                    result.LocalFilesError = ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DeleteProjectException] Error during path troubleshooting/deletion found for {LocalRepoPath}", project.Name);
            result.LocalFilesDeleted = false;
            result.LocalFilesError = ex.Message;
        }

        // Only environments left on the project appear here. Each of them still holds at least one
        // resource, so each shows at least one false flag. If every environment was cleaned, the
        // list is empty and the All checks below pass.
        if (project.Environments is not null)
        {
            result.EnvironmentStatuses = project.Environments.Select(e => new DeleteEnvironmentStatusDto
            {
                EnvironmentName = e.Name,
                AzureDeleted = string.IsNullOrWhiteSpace(e.AzureAppServicePlanName)
                               && string.IsNullOrWhiteSpace(e.AzureAppServiceName)
                               && string.IsNullOrWhiteSpace(e.AzureStaticWebAppName),
                SupabaseDeleted = string.IsNullOrWhiteSpace(e.SupabaseProjectRef)
            }).ToList();
        }

        // 4. Finalize Gitea deletion & DB removal via cloud
        try
        {
            var cloudResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<DeleteProjectResultDto>(
                serviceName: "ProjectManager",
                methodName: "DeleteProject",
                payload: new DeleteProjectRequestDto { ProjectId = dto.ProjectId },
                handleResponse: false
            );

            // A null cloud result is taken to mean the repository is gone.
            result.GiteaRepoDeleted = cloudResult?.GiteaRepoDeleted ?? true;
            result.GiteaRepoError = cloudResult?.GiteaRepoError;
            // Success needs the repository deleted, the local files deleted and every listed
            // environment clean. For example, with an empty status list and both deletions done,
            // Success is true.
            result.Success = result.GiteaRepoDeleted && result.LocalFilesDeleted && result.EnvironmentStatuses.All(e => e.AzureDeleted && e.SupabaseDeleted);
            result.Message = cloudResult?.Message ?? t.T(LocalStringKey.Project_ProjectDeleted);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[DeleteProjectException] Error in cloud-side deletion for projectId={ProjectId}", dto.ProjectId);
            // When the cloud call throws, Success ignores the repository and depends only on local
            // files and environment statuses, while the repository is marked as not deleted.
            result.Success = result.LocalFilesDeleted && result.EnvironmentStatuses.All(e => e.AzureDeleted && e.SupabaseDeleted);
            result.GiteaRepoDeleted = false;
            result.GiteaRepoError = ex.Message;
            result.Message = t.T(LocalStringKey.Project_CloudDeletionEncounteredError);
        }

        return result;
    }

    /// <summary>
    /// The resource id is split on slashes with empty parts dropped, and the segment after the
    /// first "subscriptions" is returned, matched ignoring case. For example,
    /// "/subscriptions/abc/resourceGroups/rg" gives "abc". The loop stops one segment early, so
    /// "subscriptions" as the last segment, or no such segment at all, gives null.
    /// </summary>
    private static string? ExtractSubscriptionId(string? resourceId)
    {
        if (string.IsNullOrWhiteSpace(resourceId)) return null;
        var parts = resourceId.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (string.Equals(parts[i], "subscriptions", StringComparison.OrdinalIgnoreCase))
                return parts[i + 1];
        }
        return null;
    }
}
