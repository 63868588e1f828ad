/*
 * Creates, configures and deletes the Supabase database project behind one environment of a
 * project. PreflightAsync checks that the project, its Supabase organization and the user's stored
 * access token are usable, and returns the provisioning info and full project on success.
 * ProvisionAsync creates a Supabase project when the environment lacks one and writes its
 * connection details and API keys into the environment's config values. FinalizeAsync sets the
 * project's auth URLs and DeprovisionAsync deletes it; FinalizeAsync yields nothing until a
 * project ref exists. The streaming phases share state through the EnvironmentProvisioningContext,
 * mutating its environment and saving it by sending the project to the cloud "UpdateProjectInfo"
 * method.
 */
using System.Runtime.CompilerServices;
using App.Local.Accessors;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning;

public class SupabaseEnvironmentProvisioningEngine : IEnvironmentProvisioningEngine
{
    private readonly LocalUserContextService _userContextService;
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalSupabaseApiAccessor _supabaseApiAccessor;
    private readonly LocalizerFactory _localizerFactory;

    public SupabaseEnvironmentProvisioningEngine(LocalUserContextService userContextService, CloudServiceAccessor cloudServiceAccessor, LocalSupabaseApiAccessor supabaseApiAccessor, LocalizerFactory localizerFactory)
    {
        _userContextService = userContextService;
        _cloudServiceAccessor = cloudServiceAccessor;
        _supabaseApiAccessor = supabaseApiAccessor;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Stops at the first failing check and returns Success false with a message, in this order:
    /// empty ProjectId, no provisioning info, no Supabase organization id, token check timeout,
    /// missing or invalid token, project not found. Only when every check passes does the result
    /// carry ProvisioningInfo and Project. The empty ProjectId message is a fixed English string,
    /// unlike the localized others.
    /// </summary>
    public async Task<EnvironmentPreflightResultDto> PreflightAsync(CreateEnvironmentRequestDto request, CancellationToken cancellationToken = default)
    {
        var t = await _localizerFactory.CreateAsync();
        EnvironmentPreflightResultDto result = new EnvironmentPreflightResultDto
        {
            Success = false,
            Message = string.Empty,
            SupabaseTokenExpired = false,
            AzureReauthRequired = false
        };
        if (request.ProjectId == Guid.Empty)
        {
            result.Message = "ProjectId is required.";
            return result;
        }

        var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto?>(
            "ProjectManager", "GetProjectProvisioningInfoAsync",
            new ProjectIdDto { ProjectId = request.ProjectId }, false, false, false);
        if (provInfo is null)
        {
            result.Message = t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
            return result;
        }
        // The organization id is later passed to CreateProjectAsync with a null-forgiving
        // operator.
        if (string.IsNullOrWhiteSpace(provInfo.SupabaseOrganizationId))
        {
            result.Message = t.T(LocalStringKey.Project_WorkspaceMissingSupabaseOrAzureConnections);
            return result;
        }

        // UserId!.Value throws when no user id is set. The token may be null when none is stored,
        // and IsPatValidAsync is still called with it.
        var pat = SecureLocalStorage.GetSupabaseToken(_userContextService.UserId!.Value.ToString())?.Pat;
        // Cap the PAT validation call at 20 s.
        var patValidationTask = _supabaseApiAccessor.IsPatValidAsync(pat);
        // The delay is bound to cancellationToken, so a cancelled token completes the delay task,
        // WhenAny returns it, and the method reports a timeout instead of throwing.
        var patTimeout = Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
        var patCheckFinished = await Task.WhenAny(patValidationTask, patTimeout);
        if (patCheckFinished == patTimeout)
        {
            result.Message = t.T(LocalStringKey.Project_SupabasePatValidationTimedOut);
            return result;
        }
        // Awaiting the finished task only unwraps its result; an exception thrown by
        // IsPatValidAsync surfaces here.
        var patValid = await patValidationTask;
        // SupabaseTokenExpired is set only on this path; AzureReauthRequired stays false on every
        // path of this method.
        if (string.IsNullOrWhiteSpace(pat) || !patValid)
        {
            result.SupabaseTokenExpired = true;
            result.Message = t.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid);
            return result;
        }

        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto?>(
            "ProjectManager", "GetProjectFull",
            new ProjectIdDto { ProjectId = request.ProjectId }, false, false, false);
        if (project is null)
        {
            result.Message = t.T(LocalStringKey.Common_ProjectNotFound);
            return result;
        }

        result.Success = true;
        result.ProvisioningInfo = provInfo;
        result.Project = project;
        return result;
    }

    /// <summary>
    /// Streams progress snapshots: one before the creation step, one after it, and a Fail snapshot
    /// if it failed. Completed and Success are set only through Fail, so a successful run ends
    /// without a Completed snapshot.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionAsync(
        EnvironmentProvisioningContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var t = await _localizerFactory.CreateAsync();
        var progress = new EnvironmentOperationProgressDto { Steps = new List<EnvironmentOperationStepDto>(), EnvironmentName = context.Request.EnvironmentName };

        // Copies the step list and each step, so a snapshot already handed to the caller does not
        // change when later code sets IsCompleted or ErrorMessage on the same step objects.
        EnvironmentOperationProgressDto Snapshot() => new EnvironmentOperationProgressDto
        {
            EnvironmentName = progress.EnvironmentName,
            SupabaseTokenExpired = progress.SupabaseTokenExpired,
            AzureReauthRequired = progress.AzureReauthRequired,
            Completed = progress.Completed,
            Success = progress.Success,
            ErrorMessage = progress.ErrorMessage,
            Steps = progress.Steps.Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage }).ToList()
        };

        // Marks the progress as finished and failed, then returns a snapshot carrying the message.
        EnvironmentOperationProgressDto Fail(string message)
        {
            progress.Completed = true;
            progress.Success = false;
            progress.ErrorMessage = message;
            return Snapshot();
        }

        var request = context.Request;
        var providerInfo = context.ProvisioningInfo;
        var project = context.Project;
        var environment = context.Environment;
        // Upserts a config value on the environment, matching an existing entry by
        // case-insensitive name and by type. Throws when storing a secret fails; every caller
        // wraps it in a try block that turns the exception into a step or persist error.
        async Task SetEnvironmentConfigValueAsync(string name, ConfigType type, string value, bool isSecret = false)
        {
            environment.ConfigValues ??= new List<Contracts.Dto.ConfigValueDto>();
            var existing = environment.ConfigValues.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) && c.Type == type);
            // Secret values are never kept in the local config value; it holds an empty string and
            // the real value goes to the cloud secret store.
            var storedValue = isSecret ? string.Empty : value;

            if (existing is not null)
            {
                existing.Value = storedValue;
                existing.IsSecret = isSecret;
            }
            else
            {
                environment.ConfigValues.Add(new Contracts.Dto.ConfigValueDto(name, type, storedValue, isSecret));
                // Last() is the entry just added, kept so its SecretId can be set below.
                existing = environment.ConfigValues.Last();
            }

            // A blank secret value skips the cloud call entirely, leaving any existing SecretId on
            // the entry unchanged.
            if (isSecret && !string.IsNullOrWhiteSpace(value))
            {
                var secretResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<SecretOperationResultDto?>(
                    "ProjectManager",
                    "SetEnvironmentSecretValueAsync",
                    new SetEnvironmentSecretValueRequestDto
                    {
                        ProjectId = project.Id,
                        EnvironmentName = environment.Name,
                        ConfigKey = name,
                        Type = type,
                        SecretValue = value
                    },
                    false, false, false);

                // A null result and an unsuccessful result both throw, the latter with the
                // server's message when one is given.
                if (secretResult is null || !secretResult.Success)
                    throw new Exception(secretResult?.Message ?? $"Failed to store environment secret '{name}'.");

                existing!.SecretId = secretResult.SecretId;
            }
        }

        var needsSupabaseCreation = true;
        // Creation is skipped only when both ref and name are set; a ref without a name still
        // creates a new project and overwrites the ref.
        if (!string.IsNullOrWhiteSpace(context.Environment.SupabaseProjectRef) && !string.IsNullOrWhiteSpace(context.Environment.SupabaseProjectName))
        {
            needsSupabaseCreation = false;
        }

        if (needsSupabaseCreation)
        {
            var step = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Project_StepCreatingSupabaseProject), IsCompleted = false };
            progress.Steps.Add(step);
            // The snapshots are yielded outside the try block because C# does not allow yield
            // return inside a try with a catch clause; the outcome is captured in the step's
            // fields and yielded afterwards.
            yield return Snapshot();
            
            try
            {
                var userId = context.UserId;
                var supabasePat = SecureLocalStorage.GetSupabaseToken(userId.ToString());
                var pat = supabasePat?.Pat ?? string.Empty;
                if (string.IsNullOrWhiteSpace(pat))
                    throw new Exception(t.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid));

                // The Supabase project name joins the project and environment names with a hyphen,
                // e.g. project "Shop" and environment "dev" give "Shop-dev", and the region is
                // fixed.
                var createResult = await _supabaseApiAccessor.CreateProjectAsync(
                    context.Project.Name + "-" + request.EnvironmentName,
                    request.DatabasePassword ?? string.Empty,
                    providerInfo.SupabaseOrganizationId!,
                    "us-east-2",
                    pat);

                if (!createResult.Success)
                    throw new Exception(createResult.ErrorMessage ?? t.T(LocalStringKey.Project_FailedToCreateSupabaseProjectGeneric));

                // The database host is requested only after WaitForProjectToBeReady returns.
                await _supabaseApiAccessor.WaitForProjectToBeReady(createResult.ProjectId!, pat);
                var host = await _supabaseApiAccessor.GetDatabaseHostAsync(createResult.ProjectId!, pat);

                context.Environment.SupabaseProjectRef = createResult.ProjectId;
                context.Environment.SupabaseProjectName = createResult.ProjectName;
                context.Environment.SupabaseHost = host;
                // The port is fixed at 5432, PostgreSQL's default.
                context.Environment.SupabasePort = "5432";
                await SetEnvironmentConfigValueAsync("SupabaseId", ConfigType.EnvironmentSetting, context.Environment.SupabaseProjectRef);
                await SetEnvironmentConfigValueAsync("SupabaseHost", ConfigType.EnvironmentSetting, context.Environment.SupabaseHost);
                await SetEnvironmentConfigValueAsync("SupabasePort", ConfigType.EnvironmentSetting, context.Environment.SupabasePort);
                // The database password is the only value here sent to the cloud secret store.
                await SetEnvironmentConfigValueAsync("SupabaseDatabasePassword", ConfigType.EnvironmentSetting, request.DatabasePassword ?? string.Empty, isSecret: true);
                // The returned OperationResultDto is not inspected; only an exception counts as
                // failure.
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", context.Project);

                step.IsCompleted = true;
            }
            catch (Exception ex)
            {
                step.ErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToCreateSupabaseProject), ex.Message);
            }

            yield return Snapshot();

            // On failure the caller receives the step snapshot and then a Fail snapshot with the
            // same message.
            if (!string.IsNullOrWhiteSpace(step.ErrorMessage))
            {
                yield return Fail(step.ErrorMessage ?? t.T(LocalStringKey.Project_FailedToCreateSupabaseProjectGeneric));
                yield break;
            }
        }

        // Runs both for a project just created above and for a pre-existing one, so after creation
        // the same four settings are written again. The password call has an empty value, so it
        // only marks the entry secret and keeps the SecretId stored earlier.
        if (!string.IsNullOrWhiteSpace(context.Environment.SupabaseProjectRef))
        {
            string? persistError = null;
            try
            {
                await SetEnvironmentConfigValueAsync("SupabaseId", ConfigType.EnvironmentSetting, context.Environment.SupabaseProjectRef);
                await SetEnvironmentConfigValueAsync("SupabaseHost", ConfigType.EnvironmentSetting, context.Environment.SupabaseHost);
                await SetEnvironmentConfigValueAsync("SupabasePort", ConfigType.EnvironmentSetting, context.Environment.SupabasePort);
                await SetEnvironmentConfigValueAsync("SupabaseDatabasePassword", ConfigType.EnvironmentSetting, string.Empty, isSecret: true);

                // Uses the current user's id here, whereas the creation branch used
                // context.UserId.
                var userId = _userContextService.UserId!.Value;
                var supabasePat = SecureLocalStorage.GetSupabaseToken(userId.ToString());
                // Without a stored token the API keys are skipped silently, while the settings
                // above are still saved.
                if (supabasePat is not null && !string.IsNullOrWhiteSpace(supabasePat.Pat))
                {
                    var keys = await _supabaseApiAccessor.GetApiKeysAsync(context.Environment.SupabaseProjectRef, supabasePat.Pat);

                    // Key families are written only when the project's own config already declares
                    // them. For example, a project with only SupabaseAnonKey gets the anon and
                    // service-role keys, but not the publishable and secret keys.
                    var hadAnonOrServiceKeys = project.ConfigValues?.Any(c => (string.Equals(c.Name, "SupabaseAnonKey", StringComparison.OrdinalIgnoreCase) ||
                                                                                string.Equals(c.Name, "SupabaseServiceRoleKey", StringComparison.OrdinalIgnoreCase)) &&
                                                                                c.Type == ConfigType.EnvironmentSetting) ?? false;

                    var hadPubSecKeys = project.ConfigValues?.Any(c => (string.Equals(c.Name, "SupabasePublishableKey", StringComparison.OrdinalIgnoreCase) ||
                                                                        string.Equals(c.Name, "SupabaseSecretKey", StringComparison.OrdinalIgnoreCase)) &&
                                                                        c.Type == ConfigType.EnvironmentSetting) ?? false;

                    if (hadPubSecKeys)
                    {
                        await SetEnvironmentConfigValueAsync("SupabasePublishableKey", ConfigType.EnvironmentSetting, 
                            keys?.PublishableKey ?? string.Empty);
                        // Written with an empty value as a secret, so no cloud call is made; the
                        // entry is only marked secret.
                        await SetEnvironmentConfigValueAsync("SupabaseSecretKey", ConfigType.EnvironmentSetting, 
                            string.Empty, isSecret: true);
                    }

                    if (hadAnonOrServiceKeys)
                    {
                        await SetEnvironmentConfigValueAsync("SupabaseAnonKey", ConfigType.EnvironmentSetting, 
                            keys?.AnonKey ?? string.Empty);
                        // The service-role key goes to the cloud secret store when non-blank; when
                        // keys is null the value is empty and no cloud call happens.
                        await SetEnvironmentConfigValueAsync("SupabaseServiceRoleKey", ConfigType.EnvironmentSetting, 
                            keys?.ServiceRoleKey ?? string.Empty, isSecret: true);
                    }

                    // The JWT key is written when either the environment or the project declares
                    // it.
                    if ((environment.ConfigValues?.Any(c => string.Equals(c.Name, "SupabaseJwtKey", StringComparison.OrdinalIgnoreCase) &&
                                                            c.Type == ConfigType.EnvironmentSetting) ?? false) || 
                        (project.ConfigValues?.Any(c => string.Equals(c.Name, "SupabaseJwtKey", StringComparison.OrdinalIgnoreCase) &&
                                                        c.Type == ConfigType.EnvironmentSetting) ?? false))
                    {
                        await SetEnvironmentConfigValueAsync("SupabaseJwtKey", ConfigType.EnvironmentSetting, 
                            keys?.JwtKey ?? "");
                    }
                }

                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", context.Project);
            }
            catch (Exception ex)
            {
                persistError = string.Format(t.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), ex.Message);
            }

            // This phase adds no step of its own; on success it yields nothing, on failure a
            // single Fail snapshot.
            if (!string.IsNullOrWhiteSpace(persistError))
            {
                yield return Fail(persistError);
                yield break;
            }
        }
    }

    /// <summary>
    /// Yields nothing when the environment has no Supabase project ref or no URL to use, so an
    /// empty stream means there was nothing to configure. Otherwise yields the new step, its
    /// outcome, and a Fail snapshot on error; success leaves Completed false.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> FinalizeAsync(
        EnvironmentProvisioningContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var t = await _localizerFactory.CreateAsync();
        var progress = new EnvironmentOperationProgressDto { Steps = [], EnvironmentName = context.Request.EnvironmentName };

        EnvironmentOperationProgressDto Snapshot() => new EnvironmentOperationProgressDto
        {
            EnvironmentName = progress.EnvironmentName,
            SupabaseTokenExpired = progress.SupabaseTokenExpired,
            AzureReauthRequired = progress.AzureReauthRequired,
            Completed = progress.Completed,
            Success = progress.Success,
            ErrorMessage = progress.ErrorMessage,
            Steps = progress.Steps.Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage }).ToList()
        };

        EnvironmentOperationProgressDto Fail(string message)
        {
            progress.Completed = true;
            progress.Success = false;
            progress.ErrorMessage = message;
            return Snapshot();
        }

        var environment = context.Environment;

        if (string.IsNullOrWhiteSpace(environment.SupabaseProjectRef))
            yield break;

        var supabaseProjectRef = environment.SupabaseProjectRef ?? string.Empty;
        var callbackUrl = string.Empty;
        // The Azure Static Web App URL takes precedence over ZensaVexCloudDomainName; either goes
        // through UrlUtility.EnsureHttpsUrl.
        if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppUrl))
            callbackUrl = UrlUtility.EnsureHttpsUrl(environment.AzureStaticWebAppUrl);
        else if (!string.IsNullOrWhiteSpace(environment.ZensaVexCloudDomainName))
            callbackUrl = UrlUtility.EnsureHttpsUrl(environment.ZensaVexCloudDomainName);

        // Also reached when both URL fields are blank.
        if (string.IsNullOrWhiteSpace(callbackUrl))
            yield break;

        var step = new EnvironmentOperationStepDto
        {
            StepName = t.T(LocalStringKey.Project_StepConfiguringSupabaseAuthUrls),
            IsCompleted = false
        };
        progress.Steps.Add(step);
        yield return Snapshot();

        try
        {
            var userId = _userContextService.UserId!.Value;
            var supabasePat = SecureLocalStorage.GetSupabaseToken(userId.ToString());
            var pat = supabasePat?.Pat ?? string.Empty;
            // The token is read again at this point rather than taken from the context.
            if (string.IsNullOrWhiteSpace(pat))
                throw new Exception(t.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid));

            // The same URL is passed both as a single value and as a one-element list.
            await _supabaseApiAccessor.ConfigureAuthUrlsAsync(supabaseProjectRef, callbackUrl, [callbackUrl], pat);
            step.IsCompleted = true;
        }
        catch (Exception ex)
        {
            step.ErrorMessage = string.Format(t.T(LocalStringKey.Project_FailedToConfigureSupabaseAuth), ex.Message);
        }

        yield return Snapshot();

        if (!string.IsNullOrWhiteSpace(step.ErrorMessage))
        {
            yield return Fail(step.ErrorMessage ?? t.T(LocalStringKey.Project_FailedToConfigureSupabaseAuthGeneric));
            yield break;
        }
    }

    /// <summary>
    /// Always yields an initial snapshot for the deletion step and one more with its outcome. There
    /// is no Fail helper, so progress.Completed is never set and the result lives only in the
    /// step's IsCompleted and ErrorMessage.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeprovisionAsync(
        EnvironmentProvisioningContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var t = await _localizerFactory.CreateAsync();
        var progress = new EnvironmentOperationProgressDto { Steps = [], EnvironmentName = context.Request.EnvironmentName };

        EnvironmentOperationProgressDto Snapshot() => new EnvironmentOperationProgressDto
        {
            EnvironmentName = progress.EnvironmentName,
            SupabaseTokenExpired = progress.SupabaseTokenExpired,
            AzureReauthRequired = progress.AzureReauthRequired,
            Completed = progress.Completed,
            Success = progress.Success,
            ErrorMessage = progress.ErrorMessage,
            Steps = progress.Steps.Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage }).ToList()
        };

        var environment = context.Environment;
        var projectRef = environment.SupabaseProjectRef ?? string.Empty;

        // The ref is compared case-insensitively against this constant, and a matching project is
        // never deleted.
        const string blacklistedProjectRef = "<protected-supabase-project-ref>";
        var isBlacklistedProject = string.Equals(projectRef, blacklistedProjectRef, StringComparison.OrdinalIgnoreCase);

        var step = new EnvironmentOperationStepDto
        {
            StepName = t.T(LocalStringKey.Cleanup_DeleteSupabaseProjectStep),
            IsCompleted = false
        };
        progress.Steps.Add(step);
        yield return Snapshot();

        // A missing ref or a missing name counts as nothing to delete, and the step is marked
        // completed at once.
        if (string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) || string.IsNullOrWhiteSpace(environment.SupabaseProjectName))
        {
            step.IsCompleted = true;
            yield return Snapshot();
        }
        else if (isBlacklistedProject)
        {
            // The step ends with IsCompleted true and an ErrorMessage, so consumers must check
            // ErrorMessage to tell this case from a real deletion.
            step.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_SupabaseProjectBlacklisted), projectRef);
            step.IsCompleted = true;
            yield return Snapshot();
        }
        else
        {
            string? cleanupError = null;
            try
            {
                var userId = _userContextService.UserId!.Value;
                var supabasePat = SecureLocalStorage.GetSupabaseToken(userId.ToString());
                var pat = supabasePat?.Pat ?? string.Empty;
                if (string.IsNullOrWhiteSpace(pat))
                    throw new Exception(t.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid));

                // The result of DeleteProjectAsync is not inspected; only an exception stops the
                // steps below.
                await _supabaseApiAccessor.DeleteProjectAsync(environment.SupabaseProjectRef, pat);

                // The Supabase fields are cleared only after the delete call returns. If
                // UpdateProjectInfo then throws, the step reports a deletion failure while the
                // in-memory fields are already empty.
                environment.SupabaseProjectRef = string.Empty;
                environment.SupabaseProjectName = string.Empty;
                environment.SupabaseHost = string.Empty;
                environment.SupabasePort = string.Empty;
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", context.Project);
                step.IsCompleted = true;
            }
            catch (Exception ex)
            {
                cleanupError = string.Format(t.T(LocalStringKey.Cleanup_DeleteSupabaseProjectFailed), ex.Message);
            }

            // On error IsCompleted stays false and the message is attached to the step.
            if (!string.IsNullOrWhiteSpace(cleanupError))
                step.ErrorMessage = cleanupError;

            // Yield the snapshot only once with final status
            yield return Snapshot();
            yield break;
        }
    }
}
