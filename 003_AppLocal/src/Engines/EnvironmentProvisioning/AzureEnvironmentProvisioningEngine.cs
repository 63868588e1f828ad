/*
 * Creates and removes the Azure hosting for one environment of a project: a resource group, a
 * Linux App Service plan, a Static Web App for non-desktop projects and a Linux web app. It also
 * stores the Static Web App deployment token and the web app publish profile as project secrets.
 * PreflightAsync checks the project, subscription, tenant token and subscription permissions
 * without changing anything, and returns provisioning info and project objects of the same types
 * the provisioning context carries. ProvisionAsync and DeprovisionAsync are async iterators that
 * yield copied progress snapshots as each step starts and ends, then finish with one item marked
 * completed. Both change the context's project and environment objects in place and save the whole
 * project through the cloud UpdateProjectInfo call after each resource change, so the stored names
 * decide which steps a rerun skips.
 */
using App.Local.Accessors;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning;

public class AzureEnvironmentProvisioningEngine : IEnvironmentProvisioningEngine
{
    /// <summary>
    /// Supplies only the signed-in user's id, which PreflightAsync uses to request a tenant token.
    /// </summary>
    private readonly LocalUserContextService _userContextService;
    /// <summary>
    /// Every project read and write goes through this accessor by service and method name, always
    /// "ProjectManager" here, and each call in this class passes the same three false flags.
    /// </summary>
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    /// <summary>
    /// Creates and deletes the Azure resources; each call is scoped by the subscription id and
    /// tenant id from the provisioning info.
    /// </summary>
    private readonly AzureResourceEngine _azureResourceEngine;
    /// <summary>
    /// Used for the tenant token, the subscription permission check, and reading back Static Web
    /// App and App Service details that contain the deployment secrets.
    /// </summary>
    private readonly AzureSdkAccessor _azureSdkAccessor;
    /// <summary>
    /// Each public method builds its own localizer at its start, so every user-facing message and
    /// step name comes from a LocalStringKey lookup.
    /// </summary>
    private readonly LocalizerFactory _localizerFactory;

    public AzureEnvironmentProvisioningEngine(
        LocalUserContextService userContextService,
        CloudServiceAccessor cloudServiceAccessor,
        AzureResourceEngine azureResourceEngine,
        AzureSdkAccessor azureSdkAccessor,
        LocalizerFactory localizerFactory)
    {
        _userContextService = userContextService;
        _cloudServiceAccessor = cloudServiceAccessor;
        _azureResourceEngine = azureResourceEngine;
        _azureSdkAccessor = azureSdkAccessor;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// The checks run in a fixed order: project id, provisioning info, subscription id, tenant
    /// token, subscription permissions, then the full project. Each failing check returns at once
    /// with Success false and a message. Only a full pass fills ProvisioningInfo and Project.
    /// </summary>
    public async Task<EnvironmentPreflightResultDto> PreflightAsync(CreateEnvironmentRequestDto request, CancellationToken cancellationToken = default)
    {
        var t = await _localizerFactory.CreateAsync();
        // The result starts as a failure, so each early return only has to set Message.
        // SupabaseTokenExpired is never set to true in this method.
        var result = new EnvironmentPreflightResultDto
        {
            Success = false,
            Message = string.Empty,
            AzureReauthRequired = false,
            SupabaseTokenExpired = false,
        };

        // An empty Guid is the only request validation; no other request field is read in this
        // method.
        if (request.ProjectId == Guid.Empty)
        {
            result.Message = "ProjectId is required.";
            return result;
        }

        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
            "ProjectManager",
            "GetProjectProvisioningInfoAsync",
            new ProjectIdDto { ProjectId = request.ProjectId },
            false,
            false,
            false);

        // A null result from the cloud call is the only case treated as missing provisioning info;
        // exceptions from the accessor are not caught here.
        if (provInfo == null)
        {
            result.Message = t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
            return result;
        }

        // Only the subscription id is checked for blanks; the tenant id goes to the token request
        // unchecked. Before the token request runs, UserId must hold a value, or the Value access
        // throws.
        if (string.IsNullOrWhiteSpace(provInfo.AzureSubscriptionId))
        {
            result.Message = t.T(LocalStringKey.Project_WorkspaceMissingSupabaseOrAzureConnections);
            return result;
        }

        // Acquire Azure Tokens for the tenant (short timeout)
        var userId = _userContextService.UserId!.Value;
        // The token request races a 20 second delay.
        var azureTokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(userId, provInfo.AzureTenantId);
        // The delay uses the caller's cancellation token, so cancelling completes this task early,
        // and the cancellation is reported with the same timeout message.
        var azureTokenTimeout = Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
        // If the delay wins, the token task is not awaited; it keeps running and its outcome is
        // ignored.
        var azureTokenRace = await Task.WhenAny(azureTokenTask, azureTokenTimeout);
        var accessToken = string.Empty;
        var errMsg = string.Empty;
        if (azureTokenRace == azureTokenTimeout)
        {
            errMsg = t.T(LocalStringKey.Project_AzureAuthTimedOut);
        }
        else
        {
            // The accessor reports failure as an error string instead of an exception. A non-empty
            // error wins even when a token is also returned.
            var (token, error) = await azureTokenTask;
            accessToken = token;
            errMsg = error;
        }
        // A timeout or a token error sets AzureReauthRequired; no other preflight failure sets it.
        if (!string.IsNullOrWhiteSpace(errMsg))
        {
            result.AzureReauthRequired = true;
            result.Message = errMsg;
            return result;
        }

        // Check ownership/write permissions before creating child Azure resources.
        (var _, errMsg) = await _azureSdkAccessor.CheckSubscriptionCrudPermissions(provInfo.AzureSubscriptionId, accessToken);
        // The first tuple element is discarded. A non-empty error string is the only sign of
        // missing permissions; the localized template gets the subscription id, then the error
        // text, as its two format arguments.
        if (!string.IsNullOrWhiteSpace(errMsg))
        {
            result.Message = string.Format(
                t.T(LocalStringKey.Project_AzureInsufficientPermissionsForSubscription),
                provInfo.AzureSubscriptionId,
                errMsg);
            return result;
        }

        // Assert the project exists and is accessible, but do not mutate it yet.
        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
            "ProjectManager",
            "GetProjectFull",
            new ProjectIdDto { ProjectId = request.ProjectId },
            false,
            false,
            false);

        // This second fetch only confirms the project can be read; nothing on it is changed before
        // provisioning.
        if (project == null)
        {
            result.Message = t.T(LocalStringKey.Common_ProjectNotFound);
            return result;
        }

        // Success is set only after every check passes. The two fetched objects are returned so
        // the caller can build the provisioning context.
        result.Success = true;
        result.ProvisioningInfo = provInfo;
        result.Project = project;
        return result;
    }

    /// <summary>
    /// Deep-copies the progress object and its step list into new objects, so each yielded item is
    /// frozen. The iterators keep changing the same progress and step instances, and without the
    /// copy a consumer holding an earlier item would see later changes.
    /// </summary>
    private EnvironmentOperationProgressDto SnapshotProgress(EnvironmentOperationProgressDto progress)
    {
        return new EnvironmentOperationProgressDto
        {
            EnvironmentName = progress.EnvironmentName,
            SupabaseTokenExpired = progress.SupabaseTokenExpired,
            AzureReauthRequired = progress.AzureReauthRequired,
            Completed = progress.Completed,
            Success = progress.Success,
            ErrorMessage = progress.ErrorMessage,
            Steps = progress.Steps.Select(s => new EnvironmentOperationStepDto
            {
                StepName = s.StepName,
                IsCompleted = s.IsCompleted,
                ErrorMessage = s.ErrorMessage
            }).ToList()
        };
    }

    /// <summary>
    /// Marks the run finished and failed with the given message on the shared progress object, then
    /// returns a snapshot. Callers yield that snapshot and then stop.
    /// </summary>
    private EnvironmentOperationProgressDto CompleteProgress(string message, ref EnvironmentOperationProgressDto progress)
    {
        progress.Completed = true;
        progress.Success = false;
        progress.ErrorMessage = message;
        return SnapshotProgress(progress);
    }

    /// <summary>
    /// The success ending clears the top-level ErrorMessage, so the final item carries no message;
    /// error messages on individual steps are left as they are.
    /// </summary>
    private EnvironmentOperationProgressDto CompleteProgressSuccess(ref EnvironmentOperationProgressDto progress)
    {
        progress.Completed = true;
        progress.Success = true;
        progress.ErrorMessage = null;
        return SnapshotProgress(progress);
    }

    /// <summary>
    /// A step counts as failed only when its ErrorMessage is not blank; IsCompleted is not checked.
    /// </summary>
    private static bool HasStepFailure(EnvironmentOperationStepDto step) => !string.IsNullOrWhiteSpace(step.ErrorMessage);

    /// <summary>
    /// Steps run in order, and the plan, Static Web App and web app steps are each guarded by their
    /// stored fields, so a rerun after a partial failure skips resources already recorded on the
    /// environment. Each step yields a snapshot when it is added and another after its attempt. At
    /// the first failure it yields a failed completion and stops; a full pass ends with one
    /// successful completion item.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionAsync(EnvironmentProvisioningContext context, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var t = await _localizerFactory.CreateAsync();
        // Steps starts empty and gets one entry per step that actually runs, so snapshots list
        // only attempted steps.
        var progress = new EnvironmentOperationProgressDto { Steps = [], EnvironmentName = context.Request.EnvironmentName };

        // 1) Ensure Resource Group & Persist to ProjectInfo
        var provisioningInfo = context.ProvisioningInfo;
        var project = context.Project;
        var environment = context.Environment;
        // Desktop Electron projects skip the Static Web App step, and their web app gets a
        // localhost CORS origin instead.
        var isDesktopElectron = project?.Flavor?.IsDesktopElectron == true;
        // The normalized project name, built with 50 as the second argument, prefixes every
        // derived resource name. For example, if it yields "shop" and the environment's safe name
        // is "dev", the names are "shop-rg", "shop-dev-asp", "shop-dev-swa" and "shop-dev-webapp".
        var safeProjectBase = NameNormalizer.ToSafeName(project!.Name, 50);
        {
            var rgStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepEnsuringAzureResourceGroup), IsCompleted = false };
            progress.Steps.Add(rgStep);
            yield return SnapshotProgress(progress);

            // A resource group name already on the project is reused as it is; only a blank name
            // falls back to the derived one. This step has no skip guard, so the create call runs
            // on every provisioning run.
            string rgName = string.IsNullOrWhiteSpace(project.AzureResourceGroupName)
                ? safeProjectBase + "-rg"
                : project.AzureResourceGroupName;
            try
            {
                // The group is always requested in "Central US". The name the engine returns
                // replaces the project's value before the project is saved.
                var rg = await _azureResourceEngine.CreateResourceGroupAsync(provisioningInfo!.AzureSubscriptionId, rgName, "Central US", provisioningInfo.AzureTenantId);
                project.AzureResourceGroupName = rg.ResourceGroupName;
                // The step is marked completed before the save. A failing UpdateProjectInfo call
                // therefore leaves the step both completed and carrying an error, and the error
                // still stops the run below.
                rgStep.IsCompleted = true;

                // Persist resource group name
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo", 
                    project,
                    false,
                    false,
                    false);
            }
            catch (Exception ex)
            {
                // The exception text goes into the step message. Separately, a case-insensitive
                // match on any of the four listed markers sets AzureReauthRequired so the caller
                // can prompt for a new Azure sign-in.
                rgStep.ErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToEnsureAzureResourceGroup), ex.Message);
                if (ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    progress.AzureReauthRequired = true;
                }
            }

            yield return SnapshotProgress(progress);

            // Either the reauth flag or a step error ends the run; the localized fallback is used
            // only when the step has no message of its own.
            if (progress.AzureReauthRequired || HasStepFailure(rgStep))
            {
                var msg = rgStep.ErrorMessage ?? t.T(LocalStringKey.Project_AzureAuthRequiredToCreateResourceGroup);
                yield return CompleteProgress(msg, ref progress);
                yield break;
            }

            rgStep = null;
        }

        // 2) Append environment record and Persist to ProjectEnvironments
        if (project.Environments.All(e => !e.Name.Equals(context.Request.EnvironmentName, StringComparison.OrdinalIgnoreCase)))
        {
            // The environment is appended only when no existing entry has the same name ignoring
            // case. For example, an existing "Dev" blocks adding "dev", and this save is then
            // skipped.
            project.Environments.Add(environment);

            // The error is held in a variable because C# does not allow yield return inside a try
            // block that has a catch clause; every step in both iterators follows this pattern.
            string? persistAppError = null;
            try
            {
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo",
                    project,
                    false,
                    false,
                    false);
            }
            catch (Exception ex)
            {
                persistAppError = string.Format(t.T(LocalStringKey.Project_FailedToInitializeEnvironmentRecord), ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(persistAppError))
            {
                yield return CompleteProgress(persistAppError, ref progress);
                yield break;
            }
        }

        // 3) Create App Service Plan (Linux)
        if (string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName))
        {
            // Runs only when the environment has no plan name yet, so a plan recorded by an
            // earlier run is reused.
            var aspStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepCreatingAzureAppServicePlan), IsCompleted = false };
            progress.Steps.Add(aspStep);
            yield return SnapshotProgress(progress);
            
            try
            {
                // The plan name joins the safe project base, the safe environment name and "-asp".
                // The resource group name comes from step 1, which must have succeeded to get this
                // far.
                var plan = await _azureResourceEngine.CreateLinuxAppServicePlanAsync(
                    provisioningInfo!.AzureSubscriptionId,
                    project.AzureResourceGroupName!,
                    $"{safeProjectBase}-{NameNormalizer.ToSafeName(progress.EnvironmentName)}-asp",
                    provisioningInfo.AzureTenantId);
                // The name, SKU and id the engine reports are all kept. The id, not the name,
                // decides whether the Static Web App and web app steps run.
                environment.AzureAppServicePlanName = plan.Name;
                environment.AzureAppServicePlanSku = plan.SkuName;
                environment.AzureAppServicePlanId = plan.Id;
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo", 
                    project,
                    false,
                    false,
                    false);
                // Here the step is marked completed only after the save succeeds, so a save
                // failure leaves it incomplete with an error message.
                aspStep.IsCompleted = true;
            }
            catch (Exception ex)
            {
                aspStep.ErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToCreateAzureAppServicePlan), ex.Message);
                // Same four-marker check as the resource group step: any match flags that an Azure
                // sign-in is needed again.
                if (ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    progress.AzureReauthRequired = true;
                }
            }

            yield return SnapshotProgress(progress);
            
            // Stops on the plan's error or the reauth flag, so no later step runs without a
            // recorded plan.
            if (progress.AzureReauthRequired || HasStepFailure(aspStep))
            {
                var msg = aspStep.ErrorMessage ?? t.T(LocalStringKey.Project_AzureAuthRequiredToCreateAppServicePlan);
                yield return CompleteProgress(msg, ref progress);
                yield break;
            }

            aspStep = null;
        }

        // 4) Create Static Web App with no blocking extras
        if (!isDesktopElectron && string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName) && !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanId))
        {
            // Runs only for non-desktop projects whose environment has a plan id but no Static Web
            // App name yet.
            var swaStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepCreatingAzureStaticWebApp), IsCompleted = false };
            progress.Steps.Add(swaStep);
            yield return SnapshotProgress(progress);

            try
            {
                // Named like the plan but with "-swa", and always placed in "Central US".
                var swa = await _azureResourceEngine.CreateStaticWebAppAsync(
                    provisioningInfo!.AzureSubscriptionId,
                    project.AzureResourceGroupName!,
                    $"{safeProjectBase}-{NameNormalizer.ToSafeName(progress.EnvironmentName)}-swa",
                    "Central US",
                    provisioningInfo.AzureTenantId);

                // The URL saved here becomes the web app's CORS origin in step 5, and the name
                // triggers the deployment token backfill in step 6.
                environment.AzureStaticWebAppName = swa.Name;
                environment.AzureStaticWebAppUrl = swa.Url;
                environment.AzureStaticWebAppSku = swa.Sku;

                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo", 
                    project,
                    false,
                    false,
                    false);
                swaStep.IsCompleted = true;
            }
            catch (Exception ex)
            {
                swaStep.ErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToCreateAzureStaticWebApp), ex.Message);
                // Same four-marker reauth check as the earlier create steps.
                if (ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    progress.AzureReauthRequired = true;
                }
            }

            yield return SnapshotProgress(progress);

            // A failure here stops the run before the web app step, which for non-desktop projects
            // needs this step's URL.
            if (progress.AzureReauthRequired || HasStepFailure(swaStep))
            {
                var msg = swaStep.ErrorMessage ?? t.T(LocalStringKey.Project_AzureAuthRequiredToCreateStaticWebApp);
                yield return CompleteProgress(msg, ref progress);
                yield break;
            }

            swaStep = null;
        }

        // 5) Create Linux Web App
        if (string.IsNullOrWhiteSpace(environment.AzureAppServiceName) && !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanId) && (isDesktopElectron || !string.IsNullOrWhiteSpace(environment.AzureStaticWebAppUrl)))
        {
            // Runs when no web app is recorded, a plan id exists, and the project is either
            // desktop or has a Static Web App URL. A web project without a saved URL gets no web
            // app and no error.
            var appStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepCreatingAzureWebApp), IsCompleted = false };
            progress.Steps.Add(appStep);
            yield return SnapshotProgress(progress);

            try
            {
                var webapp = await _azureResourceEngine.CreateLinuxWebAppAsync(new AzureWebAppRequest
                {
                    AppServiceName = $"{safeProjectBase}-{NameNormalizer.ToSafeName(progress.EnvironmentName)}-webapp",
                    AppServicePlanId = environment.AzureAppServicePlanId!,
                    SubscriptionId = provisioningInfo!.AzureSubscriptionId,
                    ResourceGroupName = project.AzureResourceGroupName!,
                    Location = "Central US",
                    CorsAllowedOrigin = isDesktopElectron ? "http://localhost" : UrlUtility.EnsureHttpsUrl(environment.AzureStaticWebAppUrl!),
                    TenantId = provisioningInfo.AzureTenantId,
                });

                // The web app's name and URL are saved; the name later triggers the publish
                // profile backfill.
                environment.AzureAppServiceName = webapp.Name;
                environment.AzureAppServiceUrl = webapp.Url;
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo", 
                    project,
                    false,
                    false,
                    false);
                appStep.IsCompleted = true;
            }
            catch (Exception ex)
            {
                appStep.ErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToCreateAzureWebApp), ex.Message);
                // Same four-marker reauth check as the other create steps.
                if (ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("AADSTS50079", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    progress.AzureReauthRequired = true;
                }
            }

            yield return SnapshotProgress(progress);

            // Stops on the web app's error or the reauth flag before any secret is read.
            if (progress.AzureReauthRequired || HasStepFailure(appStep))
            {
                var msg = appStep.ErrorMessage ?? t.T(LocalStringKey.Project_AzureAuthRequiredToCreateWebApp);
                yield return CompleteProgress(msg, ref progress);
                yield break;
            }

            appStep = null;
        }

        // 6) Backfill deployment secrets after infrastructure exists
        if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
        {
            // The backfill runs whenever a Static Web App name is recorded, not only when it was
            // created in this run, so a rerun stores the token again. It adds no step entry and
            // yields nothing unless it fails.
            string? secretErrorMessage = null;
            string? swaDeploymentToken = null;
            try
            {
                var swaInfo = await _azureSdkAccessor.GetStaticWebAppInfoAsync(
                    provisioningInfo!.AzureSubscriptionId,
                    project.AzureResourceGroupName!,
                    environment.AzureStaticWebAppName!,
                    provisioningInfo.AzureTenantId);
                // A null info object or a missing token both become an empty string, and the
                // polling below then runs.
                swaDeploymentToken = swaInfo?.DeploymentToken ?? string.Empty;

                if (string.IsNullOrWhiteSpace(swaDeploymentToken))
                {
                    // Makes up to three more reads one second apart, so at most four reads and
                    // about three seconds of waiting; the loop ends as soon as a token appears.
                    // Cancellation during the delay throws into the catch below.
                    for (int attempt = 0; attempt < 3 && string.IsNullOrWhiteSpace(swaDeploymentToken); attempt++)
                    {
                        await Task.Delay(1000, cancellationToken);
                        var refreshedInfo = await _azureSdkAccessor.GetStaticWebAppInfoAsync(
                            provisioningInfo.AzureSubscriptionId,
                            project.AzureResourceGroupName!,
                            environment.AzureStaticWebAppName!,
                            provisioningInfo.AzureTenantId);
                        swaDeploymentToken = refreshedInfo?.DeploymentToken ?? string.Empty;
                    }
                }

                // If no token appears after polling, storing is skipped without an error and the
                // run continues with no stored token id.
                if (!string.IsNullOrWhiteSpace(swaDeploymentToken))
                {
                    Guid storedSecretId = Guid.Empty;

                    // Makes up to three store attempts. Success needs a non-null response with
                    // Success true and a non-empty SecretId, and the loop waits 750 ms after each
                    // failed attempt, including the third.
                    for (int attempt = 0; attempt < 3 && storedSecretId == Guid.Empty; attempt++)
                    {
                        StoreProjectSecretResponseDto? storeResp;
                        storeResp = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto>(
                            "ProjectManager",
                        	"StoreProjectSecret",
                            new StoreProjectSecretRequestDto
                            {
                                ProjectId = project.Id,
                                SecretValue = swaDeploymentToken,
                                Name = environment.AzureStaticWebAppName + " Deployment Token",
                                Description = $"Azure Static Web App Deployment Token for {environment.AzureStaticWebAppName} in {project.AzureResourceGroupName}."
                            }, false, false, false);

                        if (storeResp != null && storeResp.Success && storeResp.SecretId != Guid.Empty)
                        {
                            storedSecretId = storeResp.SecretId;
                            break;
                        }

                        await Task.Delay(750, cancellationToken);
                    }

                    // The environment gets the secret id and is saved only when storing succeeded.
                    // If every attempt fails, no error is raised and any earlier token id stays
                    // unchanged.
                    if (storedSecretId != Guid.Empty)
                    {
                        environment.AzureStaticWebAppDeploymentTokenId = storedSecretId;
                        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                            "ProjectManager",
                            "UpdateProjectInfo", 
                            project,
                            false,
                            false,
                            false);
                    }
                }

                swaDeploymentToken = null; // Always clear sensitive token from memory
            }
            catch (Exception ex)
            {
                // This check uses the broader "AADSTS" prefix and does not test "MFA". Unlike the
                // create steps, the failure message is set whether or not reauth is flagged.
                if (ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("AADSTS", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    progress.AzureReauthRequired = true;
                }
                secretErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToBackfillStaticWebAppToken), ex.Message);
            }

            // Any exception in the backfill ends the run as a failure, even though the Static Web
            // App itself already exists.
            if (!string.IsNullOrWhiteSpace(secretErrorMessage))
            {
                yield return CompleteProgress(secretErrorMessage, ref progress);
                yield break;
            }
        }
        // The publish profile backfill runs whenever a web app name is recorded. It follows the
        // token block's pattern: one read plus up to three one-second retries, then up to three
        // store attempts 750 ms apart.
        if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
        {
            string? secretErrorMessage = null;
            {
                string? appServicePublishProfile = null;
                try
                {
                    // The fourth argument is passed as null; subscription, resource group, app
                    // name and tenant identify the web app.
                    var appSvcInfo = await _azureSdkAccessor.GetAppServiceInfoAsync(
                        provisioningInfo!.AzureSubscriptionId,
                        project.AzureResourceGroupName!,
                        environment.AzureAppServiceName!,
                        null,
                        provisioningInfo.AzureTenantId);
                    appServicePublishProfile = appSvcInfo.PublishProfileXml ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(appServicePublishProfile))
                    {
                        // Retries only while the profile XML is blank, at most three times after
                        // the first read.
                        for (int attempt = 0; attempt < 3 && string.IsNullOrWhiteSpace(appServicePublishProfile); attempt++)
                        {
                            await Task.Delay(1000, cancellationToken);
                            var refreshed = await _azureSdkAccessor.GetAppServiceInfoAsync(
                                provisioningInfo.AzureSubscriptionId,
                                project.AzureResourceGroupName!,
                                environment.AzureAppServiceName!,
                                null,
                                provisioningInfo.AzureTenantId);
                            appServicePublishProfile = refreshed.PublishProfileXml ?? string.Empty;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(appServicePublishProfile))
                    {
                        Guid storedSecretId = Guid.Empty;

                        // Stores the profile under the web app name plus " Publish Profile", with
                        // the same success test as the token store.
                        for (int attempt = 0; attempt < 3 && storedSecretId == Guid.Empty; attempt++)
                        {
                            StoreProjectSecretResponseDto? storeResp;
                            storeResp = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto>(
                                "ProjectManager",
                        		"StoreProjectSecret",
                                new StoreProjectSecretRequestDto
                                {
                                    ProjectId = project.Id,
                                    SecretValue = appServicePublishProfile,
                                    Name = environment.AzureAppServiceName + " Publish Profile",
                                    Description = $"App Service Publish Profile XML for {environment.AzureAppServiceName} in {project.AzureResourceGroupName}."
                                }, false, false, false);

                            if (storeResp != null && storeResp.Success && storeResp.SecretId != Guid.Empty)
                            {
                                storedSecretId = storeResp.SecretId;
                                break;
                            }

                            await Task.Delay(750, cancellationToken);
                        }

                        if (storedSecretId != Guid.Empty)
                        {
                            // Only a successful store records the secret id and saves the project;
                            // otherwise the earlier id stays and no error is raised.
                            environment.AzureAppServicePublishProfileId = storedSecretId;
                            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                                "ProjectManager",
                                "UpdateProjectInfo", 
                                project,
                                false,
                                false,
                                false);
                        }
                    }

                    appServicePublishProfile = null; // Always clear sensitive profile from memory
                }
                catch (Exception ex)
                {
                    // Same reauth markers as the token backfill, but the failure uses a different
                    // localized message key.
                    if (ex.Message?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("AADSTS", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message?.IndexOf("Azure OAuth refresh error", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        progress.AzureReauthRequired = true;
                    }
                    secretErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToFinalizeAzureAppServiceSettings), ex.Message);
                }

                if (!string.IsNullOrWhiteSpace(secretErrorMessage))
                {
                    // Ends the run as a failure; the web app and its settings saved earlier remain
                    // recorded.
                    yield return CompleteProgress(secretErrorMessage, ref progress);
                    yield break;
                }
            }
        }

        // 7) Final Persist
        string? persistError = null;
        // The final save runs even when every earlier step was skipped. Only an exception counts
        // as failure; the returned OperationResultDto is not inspected.
        try
        {
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "ProjectManager",
                "UpdateProjectInfo", 
                project,
                false,
                false,
                false);
        }
        catch (Exception ex)
        {
            persistError = string.Format(t.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), ex.Message);
        }

        if (!string.IsNullOrWhiteSpace(persistError))
        {
            yield return CompleteProgress(persistError, ref progress);
            yield break;
        }

        // The persist step is added already completed, just before the success item, so it appears
        // only in the final snapshot.
        var persistStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepPersistEnvironmentConfig), IsCompleted = true };
        progress.Steps.Add(persistStep);
        yield return CompleteProgressSuccess(ref progress);
    }

    public async IAsyncEnumerable<EnvironmentOperationProgressDto> FinalizeAsync(EnvironmentProvisioningContext context, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        yield break;
    }

    /// <summary>
    /// Deletes the Static Web App, then the web app, then the plan. The plan is deleted last
    /// because the web app runs on it. A failed step does not stop the later ones, and each success
    /// clears its stored fields and saves the project so a rerun skips the deleted resource.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeprovisionAsync(EnvironmentProvisioningContext context, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Each delete is guarded by its stored fields, so resources already cleared are skipped.
        // The resource group, the stored secrets and the environment's entry in the project are
        // left in place here.
        var t = await _localizerFactory.CreateAsync();
        var progress = new EnvironmentOperationProgressDto { Steps = [], EnvironmentName = context.Request.EnvironmentName };

        var provisioningInfo = context.ProvisioningInfo;
        var project = context.Project;
        var environment = context.Environment;

        if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
        {
            // Delete Azure Static Web App
            var deleteSwaStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Cleanup_DeleteAzureStaticWebAppStep), IsCompleted = false };
            progress.Steps.Add(deleteSwaStep);
            yield return SnapshotProgress(progress);

            try
            {
                // The null-forgiving operators mean the context must carry both provisioning info
                // and a project.
                await _azureResourceEngine.DeleteStaticWebAppAsync(provisioningInfo!.AzureSubscriptionId, project!.AzureResourceGroupName!, environment.AzureStaticWebAppName, provisioningInfo.AzureTenantId);
                // Fields are reset to empty strings and Guid.Empty. ProvisionAsync's blank checks
                // treat these as absent, so a later provisioning run would recreate the Static Web
                // App.
                environment.AzureStaticWebAppName = string.Empty;
                environment.AzureStaticWebAppUrl = string.Empty;
                environment.AzureStaticWebAppSku = string.Empty;
                environment.AzureStaticWebAppDeploymentTokenId = Guid.Empty;
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project, false, false, false);
                deleteSwaStep.IsCompleted = true;
            }
            catch (Exception ex)
            {
                // On failure the fields stay set, so the stored name still drives a retry. Unlike
                // provisioning, no reauth detection is done here.
                deleteSwaStep.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureStaticWebAppFailed), ex.Message);
            }
            yield return SnapshotProgress(progress);
            deleteSwaStep = null;
        }

        if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
        {
            // Delete Azure Web App
            var deleteAppStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Cleanup_DeleteAzureWebAppStep), IsCompleted = false };
            progress.Steps.Add(deleteAppStep);
            yield return SnapshotProgress(progress);

            try
            {
                // The web app is deleted before the plan it runs on.
                await _azureResourceEngine.DeleteLinuxWebAppAsync(provisioningInfo!.AzureSubscriptionId, project!.AzureResourceGroupName!, environment.AzureAppServiceName, provisioningInfo.AzureTenantId);
                environment.AzureAppServiceName = string.Empty;
                environment.AzureAppServiceUrl = string.Empty;
                // Clearing the publish profile id detaches the stored secret from the environment;
                // the secret itself is not removed here.
                environment.AzureAppServicePublishProfileId = Guid.Empty;
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project, false, false, false);
                deleteAppStep.IsCompleted = true;
            }
            catch (Exception ex)
            {
                deleteAppStep.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureWebAppFailed), ex.Message);
            }
            yield return SnapshotProgress(progress);
            deleteAppStep = null;
        }

        // Deleting the plan requires both its name and its id; the delete call itself uses only
        // the name.
        if (!string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName) && !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanId))
        {
            // Delete App Service Plan
            var deleteAspStep = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Cleanup_DeleteAzureAppServicePlanStep), IsCompleted = false };
            progress.Steps.Add(deleteAspStep);
            yield return SnapshotProgress(progress);

            try
            {
                await _azureResourceEngine.DeleteLinuxAppServicePlanAsync(provisioningInfo!.AzureSubscriptionId, project!.AzureResourceGroupName!, environment.AzureAppServicePlanName, provisioningInfo.AzureTenantId);
                environment.AzureAppServicePlanName = string.Empty;
                environment.AzureAppServicePlanSku = string.Empty;
                // With the plan id empty, ProvisionAsync's later steps stay skipped until a new
                // plan is created.
                environment.AzureAppServicePlanId = string.Empty;
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project, false, false, false);
                deleteAspStep.IsCompleted = true;
            }
            catch (Exception ex)
            {
                deleteAspStep.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureAppServicePlanFailed), ex.Message);
            }
            yield return SnapshotProgress(progress);
            deleteAspStep = null;
        }

        // Check if any azure resource failed to clean up
        var failures = progress.Steps.Where(s => s.IsCompleted == false && !string.IsNullOrWhiteSpace(s.ErrorMessage)).ToList();
        // Collects steps that are incomplete and have an error, then reports the last one's
        // message, which is the latest failure in Static Web App, web app, plan order. For
        // example, if the web app and the plan both fail, the plan's message is shown.
        if (failures.Count > 0)
        {
            yield return CompleteProgress(failures.Last().ErrorMessage ?? t.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError), ref progress);
            yield break;
        }

        // Final Persist
        OperationResultDto? persistOpResult = null;
        // The final save counts as failed on an exception, a null result or Success false, which
        // is stricter than the final save in ProvisionAsync.
        string? persistAppError = null;
        try
        {
            persistOpResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "ProjectManager",
                "UpdateProjectInfo", 
                project,
                false,
                false,
                false);
        }
        catch (Exception ex)
        {
            persistAppError = string.Format(t.T(LocalStringKey.Project_FailedToPersistEnvironmentRemoval), ex.Message);
        }

        if (!string.IsNullOrWhiteSpace(persistAppError) || persistOpResult is null || !persistOpResult.Success)
        {
            // The message comes from the exception text first, then the result's own Message, then
            // the localized default.
            yield return CompleteProgress(persistAppError ?? persistOpResult?.Message ?? t.T(LocalStringKey.Project_FailedToPersistEnvironmentRemoval), ref progress);
            yield break;
        }

        // A success item with no added step closes the stream once all deletes and the save have
        // succeeded.
        yield return CompleteProgressSuccess(ref progress);
    }
}
