// Stand-in for the Static Web App types of the NuGet package Azure.ResourceManager.AppService
// (Microsoft.Web/staticSites), only the members App.Local calls.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Models;

namespace Azure.ResourceManager.AppService;

public class StaticSiteData : TrackedResourceData
{
    public StaticSiteData(AzureLocation location) : base(location) { }

    private StaticSiteData(JsonObject json)
        : base(new ResourceIdentifier((string)json["id"]!), (string?)json["name"], new ResourceType("Microsoft.Web/staticSites"), null, AppServiceRest.Tags(json), new AzureLocation((string)json["location"]!))
    {
        Sku = AppServiceSkuDescription.FromJson(json["sku"]);
        DefaultHostname = (string?)json["properties"]?["defaultHostname"];
    }

    public AppServiceSkuDescription? Sku { get; set; }
    public string? DefaultHostname { get; }

    /// <summary>
    /// Tags are not sent, unlike the library, which includes the data's tags in the request body.
    /// </summary>
    internal JsonObject ToJson() => new() { ["location"] = Location.Name, ["sku"] = Sku?.ToJson(), ["properties"] = new JsonObject() };

    internal static StaticSiteData FromJson(JsonObject json) => new(json);
}

public class StaticSiteCollection : ArmCollection
{
    protected StaticSiteCollection() { }

    internal StaticSiteCollection(ArmClient client, ResourceIdentifier resourceGroupId) : base(client, resourceGroupId) { }

    /// <summary>
    /// waitUntil is ignored and one PUT yields an already completed operation, whereas the library
    /// waits for the long-running create when asked to.
    /// </summary>
    public virtual async Task<ArmOperation<StaticSiteResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string name, StaticSiteData data, CancellationToken cancellationToken = default)
    {
        var id = StaticSiteResource.CreateResourceIdentifier(Id.SubscriptionId!, Id.ResourceGroupName!, name);
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, id.ToString(), data.ToJson(), cancellationToken).ConfigureAwait(false);
        return new CompletedArmOperation<StaticSiteResource>(response, new StaticSiteResource(Client, StaticSiteData.FromJson(AppServiceRest.Json(response))));
    }

    public virtual async Task<Response<StaticSiteResource>> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var id = StaticSiteResource.CreateResourceIdentifier(Id.SubscriptionId!, Id.ResourceGroupName!, name);
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, id.ToString(), null, cancellationToken).ConfigureAwait(false);
        return Response.FromValue(new StaticSiteResource(Client, StaticSiteData.FromJson(AppServiceRest.Json(response))), response);
    }
}

public class StaticSiteResource : ArmResource
{
    private readonly StaticSiteData? _data;

    public static ResourceIdentifier CreateResourceIdentifier(string subscriptionId, string resourceGroupName, string name) =>
        new($"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/staticSites/{name}");

    protected StaticSiteResource() { }

    internal StaticSiteResource(ArmClient client, StaticSiteData data) : base(client, data.Id) => _data = data;

    public virtual StaticSiteData Data => _data ?? throw new InvalidOperationException("The current instance does not have data, you must call Get first.");

    public virtual async Task<Response<AppServiceConfigurationDictionary>> GetStaticSiteSecretsAsync(CancellationToken cancellationToken = default)
    {
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Post, Id + "/listSecrets", null, cancellationToken).ConfigureAwait(false);
        return Response.FromValue(AppServiceConfigurationDictionary.FromJson(AppServiceRest.Json(response)), response);
    }

    public virtual async Task<Response<StaticSiteBuildResource>> GetStaticSiteBuildAsync(string environmentName, CancellationToken cancellationToken = default)
    {
        var id = new ResourceIdentifier($"{Id}/builds/{environmentName}");
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, id.ToString(), null, cancellationToken).ConfigureAwait(false);
        // The build's JSON body is not read: the returned resource carries only its id and has no
        // Data, unlike the library, where the resource from this call holds the build's data.
        return Response.FromValue(new StaticSiteBuildResource(Client, id), response);
    }

    public virtual Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        AppServiceRest.DeleteAsync(Pipeline, Endpoint, Id, cancellationToken);
}

public class StaticSiteBuildResource : ArmResource
{
    protected StaticSiteBuildResource() { }

    internal StaticSiteBuildResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }

    public virtual Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        AppServiceRest.DeleteAsync(Pipeline, Endpoint, Id, cancellationToken);
}
