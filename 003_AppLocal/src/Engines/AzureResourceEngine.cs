/*
 * Wraps an Azure SDK accessor so callers can create, read and delete Azure resources (resource
 * groups, static web apps, Linux App Service plans, web apps and slots) and get back plain DTOs.
 * The three creates for static web apps, plans and web apps first have the accessor register the
 * Microsoft.Web resource provider and wait for it, then create the resource. Creates and reads
 * copy SDK resource data into DTOs, while deletes forward straight to the accessor. The tenant id
 * is passed through on every call, and only the app service lookup uses the localizer, to wrap its
 * failures in a translated message.
 */
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Resources.Models;
using Contracts.Domain.Logic;
using Contracts.Dto;

namespace App.Local.Engines;

public class AzureResourceEngine
{
    private readonly AzureSdkAccessor _azureSdkAccessor;
    /// <summary>
    /// Used only by GetAppServiceInfoAsync, to build the localized error text.
    /// </summary>
    private readonly LocalizerFactory _localizerFactory;

    public AzureResourceEngine(
        AzureSdkAccessor azureSdkAccessor,
        LocalizerFactory localizerFactory)
    {
        _azureSdkAccessor = azureSdkAccessor;
        _localizerFactory = localizerFactory;
    }

    public async Task<ResourceGroupDto> CreateResourceGroupAsync(
        string subscriptionId,
        string resourceGroupName,
        string location,
        string tenantId)
    {
        // The accessor returns the SDK resource; the DTO takes its name and location from Data and
        // turns the resource identifier into a string.
        var rg = await _azureSdkAccessor.CreateResourceGroupAsync(
            subscriptionId, resourceGroupName, location, tenantId);

        return new ResourceGroupDto
        {
            ResourceGroupName = rg.Data.Name,
            Location = rg.Data.Location,
            Id = rg.Id.ToString()
        };
    }

    public async Task<StaticWebAppInfoDto> CreateStaticWebAppAsync(
        string subscriptionId, string resourceGroupName,
        string staticWebAppName, string location, string tenantId)
    {
        // Registration is awaited with waitForCompletion so the create below does not run before
        // the provider is ready.
        await _azureSdkAccessor.EnsureMicrosoftWebResourceProviderRegisteredAsync(
            subscriptionId, waitForCompletion: true, tenantId: tenantId);

        // The accessor already returns the finished DTO, so it is passed back without mapping.
        var swa = await _azureSdkAccessor.CreateStaticWebAppWithFallbackAsync(
            subscriptionId, resourceGroupName, staticWebAppName, location, tenantId);

        return swa;
    }

    public async Task DeleteStaticWebAppAsync(string subscriptionId, string resourceGroupName, string staticWebAppName, string tenantId)
    {
        await _azureSdkAccessor.DeleteStaticWebAppAsync(subscriptionId, resourceGroupName, staticWebAppName, tenantId);
    }

    public async Task<AppServicePlanDto> CreateLinuxAppServicePlanAsync(
        string subscriptionId, string resourceGroupName, string planName, string tenantId)
    {
        await _azureSdkAccessor.EnsureMicrosoftWebResourceProviderRegisteredAsync(
            subscriptionId, waitForCompletion: true, tenantId: tenantId);

        // The plan location is fixed to "Central US"; callers cannot choose it, so a plan may land
        // in a different region from its resource group.
        var plan = await _azureSdkAccessor.CreateLinuxAppServicePlanAsync(
            subscriptionId, resourceGroupName, planName, location: "Central US", tenantId: tenantId);

        // A plan with no Sku gives an empty SkuName rather than null.
        return new AppServicePlanDto
        {
            Name = plan.Data.Name,
            Location = plan.Data.Location,
            Id = plan.Id.ToString(),
            SkuName = plan.Data.Sku?.Name ?? string.Empty
        };
    }

    public async Task<WebAppDto> CreateLinuxWebAppAsync(AzureWebAppRequest request)
    {
        await _azureSdkAccessor.EnsureMicrosoftWebResourceProviderRegisteredAsync(
            request.SubscriptionId, waitForCompletion: true, tenantId: request.TenantId);

        // Request fields are passed by position, so their order must match the accessor's
        // parameters.
        var output = await _azureSdkAccessor.CreateLinuxWebAppAsync(
            request.SubscriptionId, request.ResourceGroupName, request.AppServiceName,
            request.Location, request.AppServicePlanId, request.CorsAllowedOrigin,
            request.TenantId);

        return new WebAppDto
        {
            Name = output.Name,
            Url = output.Url,
            PublishProfileXml = output.PublishProfileXml
        };
    }

    public async Task DeleteLinuxWebAppAsync(
        string subscriptionId, string resourceGroupName, string appServiceName, string tenantId)
    {
        await _azureSdkAccessor.DeleteLinuxWebAppAsync(
            subscriptionId, resourceGroupName, appServiceName, tenantId);
    }

    public async Task<WebAppDto> GetAppServiceInfoAsync(
        string subscriptionId, string resourceGroupName, string appServiceName, string? slotName, string tenantId)
    {
        // The localizer is created before the try, so a failure here escapes unwrapped.
        ILocalizer t = await _localizerFactory.CreateAsync();

        try
        {
            // A null slotName is passed through as is; how it selects the main app or a slot is up
            // to the accessor.
            AppServiceInfoDto appService =
                await _azureSdkAccessor.GetAppServiceInfoAsync(subscriptionId, resourceGroupName, appServiceName, slotName, tenantId);

            return new WebAppDto()
            {
                Name = appService.Name,
                Url = appService.Url,
                PublishProfileXml = appService.PublishProfileXml,
                AppServicePlanId = appService.AppServicePlanId,
                AppServicePlanName = appService.AppServicePlanName,
                AppServicePlanSku = appService.AppServicePlanSku
            };
        }
        catch (Exception ex)
        {
            // The localized text is a format string with the original message as argument 0, and
            // the original exception is kept as the inner exception.
            throw new Exception(
                string.Format(
                        t.T(LocalStringKey.AzureResource_FailedToRetrieveAppServiceInfo),
                        ex.Message),
                ex);
        }
    }

    public async Task DeleteLinuxAppServicePlanAsync(
        string subscriptionId, string resourceGroupName, string servicePlanName, string tenantId)
    {
        await _azureSdkAccessor.DeleteLinuxAppServicePlanAsync(
            subscriptionId, resourceGroupName, servicePlanName, tenantId);
    }

    public async Task DeleteResourceGroupAsync(
        string subscriptionId, string resourceGroupName, string tenantId)
    {
        // Only the group name is sent; what happens to the resources inside it depends on the
        // accessor.
        await _azureSdkAccessor.DeleteResourceGroupAsync(
            subscriptionId, resourceGroupName, tenantId);
    }

    public async Task<bool> DeleteDeploymentSlotAsync(
        string subscriptionId, string resourceGroupName, string appServiceName, string slotName, string tenantId)
    {
        // The accessor's bool result is returned unchanged; its meaning is set there.
        return await _azureSdkAccessor.DeleteDeploymentSlotAsync(
            subscriptionId, resourceGroupName, appServiceName, slotName, tenantId);
    }

    public async Task<bool> DeleteStaticWebAppSlotAsync(
        string subscriptionId, string resourceGroupName, string staticWebAppName, string slotName, string tenantId)
    {
        // Same pass-through as the deployment slot delete, but for a static web app environment.
        return await _azureSdkAccessor.DeleteStaticWebAppSlotAsync(
            subscriptionId, resourceGroupName, staticWebAppName, slotName, tenantId);
    }
}
