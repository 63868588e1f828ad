using App.Local.Accessors;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines;

/// <summary>
/// Removes what an environment or a project leaves in the clouds: an environment's hosting and
/// Supabase resources through the provisioning engines, and the project's Azure resource group
/// once no environment uses it.
/// </summary>
public class EnvironmentCleanupEngine
{
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly AzureResourceEngine _azureResourceEngine;
    private readonly AzureEnvironmentProvisioningEngine _azureEnvironmentProvisioningEngine;
    private readonly ZensaVexCloudProvisioningEngine _zensaVexCloudProvisioningEngine;
    private readonly SupabaseEnvironmentProvisioningEngine _supabaseEnvironmentProvisioningEngine;
    private readonly LocalizerFactory _localizerFactory;

    public EnvironmentCleanupEngine(
        CloudServiceAccessor cloudServiceAccessor,
        AzureResourceEngine azureResourceEngine,
        AzureEnvironmentProvisioningEngine azureEnvironmentProvisioningEngine,
        ZensaVexCloudProvisioningEngine zensaVexCloudProvisioningEngine,
        SupabaseEnvironmentProvisioningEngine supabaseEnvironmentProvisioningEngine,
        LocalizerFactory localizerFactory)
    {
        _cloudServiceAccessor = cloudServiceAccessor;
        _azureResourceEngine = azureResourceEngine;
        _azureEnvironmentProvisioningEngine = azureEnvironmentProvisioningEngine;
        _zensaVexCloudProvisioningEngine = zensaVexCloudProvisioningEngine;
        _supabaseEnvironmentProvisioningEngine = supabaseEnvironmentProvisioningEngine;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Runs the hosting engine's teardown (ZensaVex Cloud or Azure), then the Supabase one, on the
    /// given environment; each clears the fields of what it removed. Progress is passed through.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> CleanupCloudResourcesForEnvironmentAsync(
        ProjectFullDto project, ProjectProvisioningInfoDto provInfo, ProjectEnvironmentDto environment, Guid userId)
    {
        var context = new EnvironmentProvisioningContext
        {
            UserId = userId,
            Request = new CreateEnvironmentRequestDto { ProjectId = project.Id, EnvironmentName = environment.Name },
            ProvisioningInfo = provInfo,
            Project = project,
            Environment = environment
        };

        IEnvironmentProvisioningEngine hostingEngine = project.DeploymentProvider == DeploymentProviderType.ZensaVexCloud
            ? _zensaVexCloudProvisioningEngine
            : _azureEnvironmentProvisioningEngine;
        await foreach (var progress in hostingEngine.DeprovisionAsync(context))
            yield return progress;

        await foreach (var progress in _supabaseEnvironmentProvisioningEngine.DeprovisionAsync(context))
            yield return progress;
    }

    /// <summary>
    /// Deletes the project's resource group when no environment still names an Azure plan, web app
    /// or Static Web App, and saves the project without it. Returns null when there is nothing to do.
    /// </summary>
    public async Task<EnvironmentOperationProgressDto?> CleanupAzureResourceGroupIfUnusedAsync(ProjectFullDto project, ProjectProvisioningInfoDto provInfo)
    {
        if (string.IsNullOrWhiteSpace(project.AzureResourceGroupName) || string.IsNullOrWhiteSpace(provInfo.AzureSubscriptionId))
            return null;

        var inUse = project.Environments.Any(e =>
            !string.IsNullOrWhiteSpace(e.AzureAppServicePlanName) ||
            !string.IsNullOrWhiteSpace(e.AzureAppServiceName) ||
            !string.IsNullOrWhiteSpace(e.AzureStaticWebAppName));
        if (inUse)
            return null;

        var t = await _localizerFactory.CreateAsync();
        var step = new EnvironmentOperationStepDto { StepName = t.T(LocalStringKey.Cleanup_DeleteAzureResourceGroupStep) };
        var progress = new EnvironmentOperationProgressDto { Steps = [step] };
        try
        {
            await _azureResourceEngine.DeleteResourceGroupAsync(provInfo.AzureSubscriptionId, project.AzureResourceGroupName, provInfo.AzureTenantId);
            project.AzureResourceGroupName = string.Empty;
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project);
            step.IsCompleted = true;
        }
        catch (Exception ex)
        {
            step.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureResourceGroupFailed), ex.Message);
        }
        return progress;
    }
}
