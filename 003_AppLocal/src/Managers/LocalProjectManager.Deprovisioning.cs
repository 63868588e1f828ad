/*
 * Runs a provisioning engine's deprovision pass for one environment and relays its progress stream
 * to the caller. A context is built from the request, and each engine update has its step warnings
 * passed to MergeWarnings. The caller then receives a snapshot from GetCurrentEnvironmentProgress
 * in place of the engine's raw update. Iteration ends at the first update that reports completion
 * without success.
 */
using Contracts.Domain;
using Contracts.Dto;
using Contracts.Dto.Admin;
using Contracts.Dto.Environments;
using Contracts.Dto.Execution;
using Contracts.Dto.Git;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using App.Local.Constants;
using App.Local.Engines.EnvironmentPreflight;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Extensions;
using App.Local.Models.Docker;
using App.Local.Managers.Infrastructure;
using App.Local.Models.EnvironmentPreflight;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Models.ProxyConfig;
using App.Local.Models.ServiceApiTest;
using App.Local.Models.State;
using App.Local.Models.Websocket;
using App.Local.Utilities.ConfigFiles;
using App.Local.Utilities.CorsConfiguration;
using App.Local.Utilities.CSharpAssemblies;
using App.Local.Utilities.Docker;
using App.Local.Utilities.EnvironmentCache;
using App.Local.Utilities.EnvironmentProvisioning;
using App.Local.Utilities.GenerateRuntimeImages;
using App.Local.Utilities.HttpTrace;
using App.Local.Utilities.I18n;
using App.Local.Utilities.LoadBalancer;
using App.Local.Utilities.Logging;
using App.Local.Utilities.NodeBundler;
using App.Local.Utilities.NodeServices;
using App.Local.Utilities.Projects;
using App.Local.Utilities.ProjectRuntime;
using App.Local.Utilities.ProxyRouteConfiguration;
using App.Local.Utilities.RoslynScript;
using App.Local.Utilities.ServiceApiInvoker;
using App.Local.Utilities.ServiceApiTest;
using App.Local.Utilities.SharedCode;
using App.Local.Utilities.SystemInformation;
using App.Local.Utilities.TemplateCopy;
using App.Local.Utilities.TemplateFingerprint;
using App.Local.Utilities.VolumeMapping;
using App.Local.Utilities.WebsocketTraffic;
using OperationResultDto = Contracts.Dto.OperationResultDto;
using ProjectFullDto = Contracts.Dto.ProjectFullDto;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    /// <summary>
    /// As an async iterator this does nothing until the caller enumerates it, and if the caller
    /// stops enumerating early, no further updates are pulled from the engine.
    /// </summary>
    private async IAsyncEnumerable<EnvironmentOperationProgressDto> ExecuteEnvironmentProvisioningEngineAsync(
        CreateEnvironmentRequestDto request,
        IEnvironmentProvisioningEngine engine)
    {
        // The null-forgiving operator on ProvisioningInfo only silences the nullable warning;
        // nothing here checks the value, so the engine receives whatever the request holds.
        var deprovisionContext = new EnvironmentProvisioningContext
        {
            Request = request,
            ProjectId = request.ProjectId,
            EnvironmentId = request.EnvironmentId,
            ProvisioningInfo = request.ProvisioningInfo!,
        };

        var encounteredError = false;
        var lastError = (string?)null;

        await foreach (var progress in engine.DeprovisionAsync(deprovisionContext))
        {
            if (progress.Steps?.Any(s => !s.IsCompleted && !string.IsNullOrWhiteSpace(s.ErrorMessage)) == true)
            {
                encounteredError = true;
                lastError = progress.Steps.LastOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage ?? lastError;
            }

            if (progress.Completed && !progress.Success)
            {
                encounteredError = true;
                lastError = progress.ErrorMessage
                    ?? progress.Steps?.LastOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage
                    ?? lastError;
            }

            MergeWarnings(progress.Steps);
            // A snapshot is yielded for every engine update, including a failing one, so the
            // failed state reaches the caller before the loop stops.
            yield return GetCurrentEnvironmentProgress();

            // For example, if the engine would emit three updates and the second has Completed
            // true and Success false, the caller gets two snapshots and the third is never
            // requested.
            if (progress.Completed && !progress.Success)
                break;
        }
    }
}
