/*
 * Creates a named environment for a project and streams progress items while it runs. It checks
 * the name, runs the Supabase preflight and then the cloud preflight (ZensaVex Cloud or Azure,
 * picked by the project's deployment provider), and stores the environment record early. It then
 * runs cloud provisioning, reloads the project, runs Supabase provisioning, then cloud
 * finalization, then Supabase finalization, and stores the project one last time. Any failure
 * yields a FailWith item and ends the stream. One progress object is changed step by step, and the
 * static helpers fill the environment's config values before each UpdateProjectInfo call.
 */
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Services;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    [RequireAuthenticated]
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironmentAsync(CreateEnvironmentRequestDto request)
    {
        // Every user-facing message below comes from this localizer, except the fixed English
        // fallback used when a provisioning stream fails without any message.
        var localizer = await _localizerFactory.CreateAsync();
        // This one object gathers every step through the whole run. Intermediate items go out as
        // Snapshot() results, and every exit path ends with FailWith or Finalize.
        var progress = new EnvironmentOperationProgressDto
        {
            Steps = new List<EnvironmentOperationStepDto>()
        };
        // The null-forgiving Value throws if the user context has no id, so this relies on the
        // caller being authenticated.
        var userId = _userContextService.UserId!.Value;

        // ========== Preflight checks before creating environment ==========
        request.EnvironmentName = (request.EnvironmentName ?? string.Empty).Trim();
        // The name is trimmed first, and the trimmed value is written back into the request that
        // the engines later receive. It must then be 1 to 20 characters of ASCII letters, digits,
        // spaces or hyphens. For example, "  Staging-2 " becomes "Staging-2" and passes, while
        // "dev_1" fails because of the underscore.
        if (string.IsNullOrWhiteSpace(request.EnvironmentName) || request.EnvironmentName.Length > 20 ||
            !Regex.IsMatch(request.EnvironmentName, @"^[A-Za-z0-9 \-]+$"))
        {
            // This failure comes before any step is added, so the failing item carries no steps.
            yield return progress.FailWith(localizer.T(LocalStringKey.Project_EnvironmentNameInvalid));
            yield break;
        }

        var existingProject = await GetProjectByIdAsync(request.ProjectId);
        if (existingProject is null)
        {
            yield return progress.FailWith(localizer.T(LocalStringKey.Common_ProjectNotFound));
            yield break;
        }

        // This flag chooses both the preflight engine and the provisioning engine, so both calls
        // always target the same provider.
        var isZensaVexDeployment = existingProject.DeploymentProvider == DeploymentProviderType.ZensaVexCloud;

        // This is nullable because it is cleared once preflight succeeds, which leaves it unusable
        // in the later stages.
        EnvironmentOperationStepDto? preflightStep = new EnvironmentOperationStepDto
        {
            StepName = localizer.T(LocalStringKey.Project_StepPreflightChecks),
            IsCompleted = false
        };
        progress.EnvironmentName = request.EnvironmentName;
        progress.Steps.Add(preflightStep);
        yield return progress.Snapshot();

        // The Supabase preflight runs first, so a Supabase failure stops the run before any cloud
        // check is made.
        var supabasePreflight = await _supabaseEnvironmentProvisioningEngine.PreflightAsync(request);
        if (supabasePreflight is null || !supabasePreflight.Success)
        {
            // The token-expired flag is copied onto the progress before failing; a null result
            // counts as not expired.
            progress.SupabaseTokenExpired = supabasePreflight?.SupabaseTokenExpired ?? false;
            preflightStep.ErrorMessage = supabasePreflight?.Message ?? localizer.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid);
            // Two items are yielded: a snapshot showing the preflight step with its error, and
            // then the terminal failure.
            yield return progress.Snapshot();
            yield return progress.FailWith(preflightStep.ErrorMessage);
            yield break;
        }

        // This check is reached only after the Supabase preflight has succeeded.
        var cloudPreflight = isZensaVexDeployment
            ? await _zensaVexCloudProvisioningEngine.PreflightAsync(request)
            : await _azureEnvironmentProvisioningEngine.PreflightAsync(request);
        if (cloudPreflight is null || !cloudPreflight.Success)
        {
            // Only the Azure path reports a reauthentication flag; on ZensaVex the progress keeps
            // its default.
            if (!isZensaVexDeployment)
            {
                progress.AzureReauthRequired = cloudPreflight?.AzureReauthRequired ?? false;
            }
            preflightStep.ErrorMessage = cloudPreflight?.Message ?? (isZensaVexDeployment
                ? localizer.T(LocalStringKey.Project_FailedToCreateEnvironment)
                : localizer.T(LocalStringKey.Project_AzureAuthRequired));
            yield return progress.Snapshot();
            yield return progress.FailWith(preflightStep.ErrorMessage);
            yield break;
        }

        // The cloud preflight's provisioning info wins, and the Supabase preflight's info is used
        // only when the cloud one is null.
        var provisioningInfo = cloudPreflight.ProvisioningInfo ?? supabasePreflight.ProvisioningInfo;
        if (provisioningInfo is null)
        {
            preflightStep.ErrorMessage = localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
            yield return progress.Snapshot();
            yield return progress.FailWith(preflightStep.ErrorMessage);
            yield break;
        }

        preflightStep.IsCompleted = true;
        yield return progress.Snapshot();

        preflightStep = null;
        // Project precedence is cloud preflight, then Supabase preflight, then the project loaded
        // before preflight.
        var project = cloudPreflight.Project ?? supabasePreflight.Project ?? existingProject;
        if (project is null)
        {
            yield return progress.FailWith(localizer.T(LocalStringKey.Common_ProjectNotFound));
            yield break;
        }
        // Names match case-insensitively, so a request for "staging" reuses an existing "Staging"
        // environment instead of creating a second one.
        var environment = project.Environments.FirstOrDefault(e =>
            e.Name.Equals(request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
        if (environment == null)
        {
            environment = new ProjectEnvironmentDto
            {
                Name = request.EnvironmentName,
                ConfigValues = new List<ConfigValueDto>()
            };
        }

        // Persist an initial environment record before heavy provisioning steps.
        // This keeps environment config snapshot available even if provisioning
        // stops unexpectedly after Failed status (e.g. external network issues).
        if (project.Environments.All(e => !e.Name.Equals(request.EnvironmentName, StringComparison.OrdinalIgnoreCase)))
        {
            // Only a new environment is added. The whole project is then sent to the cloud
            // ProjectManager.UpdateProjectInfo, and a failed result or an exception ends the
            // stream before any provisioning.
            project.Environments.Add(environment);

            string? earlyPersistError = null;
            try
            {
                var earlyUpdateResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager", "UpdateProjectInfo", project);
                if (earlyUpdateResult is null || !earlyUpdateResult.Success)
                    earlyPersistError = earlyUpdateResult?.Message ?? localizer.T(LocalStringKey.Project_FailedToInitializeEnvironmentRecord);
            }
            catch (Exception ex)
            {
                // The localized text is used as the format string, with the exception message as
                // argument {0}.
                earlyPersistError = string.Format(localizer.T(LocalStringKey.Project_FailedToInitializeEnvironmentRecord), ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(earlyPersistError))
            {
                yield return progress.FailWith(earlyPersistError);
                yield break;
            }
        }

        // Existing environments also pass through here, so their LLM and composed values are
        // refreshed before the second save.
        PopulateLlmValuesForEnvironment(project, environment);
        ComposeEnvironmentValues(project, environment);

        // This second save stores the prepared config values, whether or not the first save ran.
        string? earlyPersistErrorAfterPrepare = null;
        try
        {
            var earlyUpdateResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "ProjectManager", "UpdateProjectInfo", project);
            if (earlyUpdateResult is null || !earlyUpdateResult.Success)
                earlyPersistErrorAfterPrepare = earlyUpdateResult?.Message ?? localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig);
        }
        catch (Exception ex)
        {
            earlyPersistErrorAfterPrepare = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), ex.Message);
        }

        if (!string.IsNullOrWhiteSpace(earlyPersistErrorAfterPrepare))
        {
            yield return progress.FailWith(earlyPersistErrorAfterPrepare);
            yield break;
        }

        // The context carries everything the engines need. It is rebuilt after the reload, so the
        // later stages see the reloaded project and environment.
        var context = new EnvironmentProvisioningContext
        {
            UserId = userId,
            Request = request,
            ProvisioningInfo = provisioningInfo,
            Project = project,
            Environment = environment
        };

        // The cast gives both branches of the conditional a common type, so either engine can be
        // used through the interface.
        var cloudProvisioningEngine = isZensaVexDeployment
            ? (IEnvironmentProvisioningEngine)_zensaVexCloudProvisioningEngine
            : _azureEnvironmentProvisioningEngine;

        // Each step update is merged into the shared progress and emitted. An update with
        // Completed true and Success false ends the stream. Its message is chosen from the
        // update's own error, then the first step that has an error, then a fixed English text.
        await foreach (var stepProgress in cloudProvisioningEngine.ProvisionAsync(context))
        {
            progress.ApplyStepProgress(stepProgress);
            yield return progress.Snapshot();

            if (stepProgress is { Completed: true, Success: false })
            {
                var errorMessage = stepProgress.ErrorMessage
                                   ?? stepProgress.Steps?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage
                                   ?? "Environment provisioning failed.";
                yield return progress.FailWith(errorMessage);
                yield break;
            }
        }

        string? reloadError = null;
        try
        {
            // The project is reloaded from GetProjectByIdAsync before the Supabase stages. If the
            // reload returns null, the Environments access throws, and the catch reports it as a
            // project-not-found error.
            project = await GetProjectByIdAsync(request.ProjectId);
            environment = project.Environments.FirstOrDefault(e =>
                e.Name.Equals(request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
            if (environment == null)
            {
                // The environment is looked up again by the same case-insensitive name. If it is
                // absent from the reloaded project, the stream fails instead of provisioning
                // against a stale object.
                reloadError = string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, project.Name);
            }
            else
            {
                context = new EnvironmentProvisioningContext
                {
                    UserId = userId,
                    Request = request,
                    ProvisioningInfo = provisioningInfo,
                    Project = project,
                    Environment = environment
                };
            }
        }
        catch (Exception ex)
        {
            reloadError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
        }

        if (!string.IsNullOrWhiteSpace(reloadError))
        {
            yield return progress.FailWith(reloadError);
            yield break;
        }

        // Supabase provisioning runs only after cloud provisioning has fully succeeded, and it
        // uses the rebuilt context.
        await foreach (var supabaseStepProgress in _supabaseEnvironmentProvisioningEngine.ProvisionAsync(context))
        {
            progress.ApplyStepProgress(supabaseStepProgress);
            yield return progress.Snapshot();

            if (supabaseStepProgress is { Completed: true, Success: false })
            {
                var errorMessage = supabaseStepProgress.ErrorMessage
                                   ?? supabaseStepProgress.Steps?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage
                                   ?? "Environment provisioning failed.";
                yield return progress.FailWith(errorMessage);
                yield break;
            }
        }

        // Finalization runs in the same order as provisioning: cloud first, then Supabase. Each
        // stage uses the same failure test and message fallback.
        await foreach (var stepProgress in cloudProvisioningEngine.FinalizeAsync(context))
        {
            progress.ApplyStepProgress(stepProgress);
            yield return progress.Snapshot();

            if (stepProgress is { Completed: true, Success: false })
            {
                var errorMessage = stepProgress.ErrorMessage
                                   ?? stepProgress.Steps?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage
                                   ?? "Environment provisioning failed.";
                yield return progress.FailWith(errorMessage);
                yield break;
            }
        }

        await foreach (var stepProgress in _supabaseEnvironmentProvisioningEngine.FinalizeAsync(context))
        {
            progress.ApplyStepProgress(stepProgress);
            yield return progress.Snapshot();

            if (stepProgress is { Completed: true, Success: false })
            {
                var errorMessage = stepProgress.ErrorMessage
                                   ?? stepProgress.Steps?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage
                                   ?? "Environment provisioning failed.";
                yield return progress.FailWith(errorMessage);
                yield break;
            }
        }

        // The values are recomputed after provisioning, and the link values are filled last so
        // they reflect the resources that now exist.
        PopulateLlmValuesForEnvironment(project, environment);
        ComposeEnvironmentValues(project, environment);
        PopulateConnectionLinkValuesForEnvironment(environment);

        // This last save is the only point after finalization where a failure can still be
        // reported. Success leads to the Finalize item.
        string? persistError = null;
        try
        {
            var updateResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "ProjectManager", "UpdateProjectInfo", project);
            if (updateResult is null || !updateResult.Success)
                persistError = updateResult?.Message ?? localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig);
        }
        catch (Exception ex)
        {
            persistError = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), ex.Message);
        }

        if (!string.IsNullOrWhiteSpace(persistError))
        {
            yield return progress.FailWith(persistError);
            yield break;
        }

        // This is the terminal item of a successful run.
        yield return progress.Finalize();
    }

    /// <summary>
    /// Copies the project's LLM settings (config values whose name starts with "Llm") onto the
    /// environment, replacing the environment's own value so every environment uses the project's.
    /// </summary>
    private static void PopulateLlmValuesForEnvironment(ProjectFullDto project, ProjectEnvironmentDto environment)
    {
        // A null list is replaced by an empty one, so the later RemoveAll and Add calls always
        // have a list to work on.
        environment.ConfigValues ??= [];
        // The prefix is matched case-insensitively, so "LlmModel" and "llmApiKey" both count. A
        // null project list is treated as empty.
        foreach (var llm in (project.ConfigValues ?? []).Where(c => c.Name.StartsWith("Llm", StringComparison.OrdinalIgnoreCase)))
        {
            // An entry is replaced only when both the name (case-insensitive) and the type match.
            // An entry with the same name but a different type stays next to the new copy.
            environment.ConfigValues.RemoveAll(c => string.Equals(c.Name, llm.Name, StringComparison.OrdinalIgnoreCase) && c.Type == llm.Type);
            // A secret's value is copied as an empty string, while its SecretId and IsSecret flag
            // are kept; a non-secret value is copied as it is.
            environment.ConfigValues.Add(new ConfigValueDto(llm.Name, llm.Type, llm.IsSecret ? string.Empty : llm.Value, llm.IsSecret, llm.SecretId, llm.Description));
        }
    }

    /// <summary>
    /// The environment's values: the project's own ones it lacks, the app metadata and the API URL.
    /// </summary>
    private static void ComposeEnvironmentValues(ProjectFullDto project, ProjectEnvironmentDto environment)
    {
        // The order is fixed: project values are merged first, then the app metadata is applied,
        // then the API URL value.
        MergeProjectConfigValues(project, environment);
        ApplyAppMetadataConfigValues(project, environment);
        ApplyApiUrlConfigValue(environment);
    }

    /// <summary>
    /// Fills the link values the environment declares with its resources' addresses: the Supabase
    /// URL from the project ref, the front end URL from the Static Web App or the cloud domain.
    /// </summary>
    private static void PopulateConnectionLinkValuesForEnvironment(ProjectEnvironmentDto environment)
    {
        var supabaseUrl = string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) ? string.Empty : $"https://{environment.SupabaseProjectRef}.supabase.co";
        // The Static Web App URL takes precedence, and the ZensaVex Cloud domain is used only when
        // it is blank. Both pass through EnsureHttpsUrl.
        var frontEndUrl = !string.IsNullOrWhiteSpace(environment.AzureStaticWebAppUrl)
            ? UrlUtility.EnsureHttpsUrl(environment.AzureStaticWebAppUrl)
            : string.IsNullOrWhiteSpace(environment.ZensaVexCloudDomainName) ? string.Empty : UrlUtility.EnsureHttpsUrl(environment.ZensaVexCloudDomainName);
        foreach (var value in environment.ConfigValues ?? [])
        {
            // Names are upper-cased invariantly before matching, so "Vite_Supabase_Url" also
            // matches. Any other name gives null and is left alone.
            var link = value.Name.ToUpperInvariant() switch
            {
                "SUPABASEURL" or "VITE_SUPABASE_URL" => supabaseUrl,
                "FRONTENDURL" or "VITE_APP_URL" => frontEndUrl,
                _ => null
            };
            // An empty computed link never overwrites a value, so an existing value survives when
            // the resource address is unknown.
            if (!string.IsNullOrWhiteSpace(link))
                value.Value = link;
        }
    }

    /// <summary>
    /// The single item UpdateEnvironmentResourceSkuAsync answers: completed, with the outcome and
    /// its message (as the error when it failed).
    /// </summary>
    private static EnvironmentOperationProgressDto SkuUpdateResult(bool success, string? message, bool azureReauthRequired) => new()
    {
        Completed = true,
        Success = success,
        AzureReauthRequired = azureReauthRequired,
        ErrorMessage = success ? null : message,
        Steps = string.IsNullOrWhiteSpace(message) ? [] : [new EnvironmentOperationStepDto { StepName = message, IsCompleted = success, ErrorMessage = success ? null : message }]
    };
}
