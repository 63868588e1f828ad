// Stand-in for the extension methods of the NuGet package Azure.ResourceManager.AppService that
// App.Local calls on ResourceGroupResource and ArmClient.
using Azure.Core;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.AppService;

public static class AppServiceExtensions
{
    public static StaticSiteCollection GetStaticSites(this ResourceGroupResource resourceGroupResource) =>
        resourceGroupResource.GetCachedClient(client => new StaticSiteCollection(client, resourceGroupResource.Id));

    public static Task<Response<StaticSiteResource>> GetStaticSiteAsync(this ResourceGroupResource resourceGroupResource, string name, CancellationToken cancellationToken = default) =>
        resourceGroupResource.GetStaticSites().GetAsync(name, cancellationToken);

    public static AppServicePlanCollection GetAppServicePlans(this ResourceGroupResource resourceGroupResource) =>
        resourceGroupResource.GetCachedClient(client => new AppServicePlanCollection(client, resourceGroupResource.Id));

    public static Task<Response<AppServicePlanResource>> GetAppServicePlanAsync(this ResourceGroupResource resourceGroupResource, string name, CancellationToken cancellationToken = default) =>
        resourceGroupResource.GetAppServicePlans().GetAsync(name, cancellationToken);

    public static WebSiteCollection GetWebSites(this ResourceGroupResource resourceGroupResource) =>
        resourceGroupResource.GetCachedClient(client => new WebSiteCollection(client, resourceGroupResource.Id));

    public static Task<Response<WebSiteResource>> GetWebSiteAsync(this ResourceGroupResource resourceGroupResource, string name, CancellationToken cancellationToken = default) =>
        resourceGroupResource.GetWebSites().GetAsync(name, cancellationToken);

    /// <summary>
    /// The id's resource type is not checked here, whereas the library's version throws an
    /// ArgumentException for an id that is not a Microsoft.Web/serverfarms resource.
    /// </summary>
    public static AppServicePlanResource GetAppServicePlanResource(this ArmClient client, ResourceIdentifier id) =>
        new(client, id);
}
