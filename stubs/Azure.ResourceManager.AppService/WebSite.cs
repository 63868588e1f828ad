// Stand-in for the web app types of the NuGet package Azure.ResourceManager.AppService
// (Microsoft.Web/sites and their slots), only the members App.Local calls.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Models;

namespace Azure.ResourceManager.AppService;

public class WebSiteData : TrackedResourceData
{
    public WebSiteData(AzureLocation location) : base(location) { }

    private WebSiteData(JsonObject json)
        : base(new ResourceIdentifier((string)json["id"]!), (string?)json["name"], new ResourceType((string?)json["type"] ?? "Microsoft.Web/sites"), null, AppServiceRest.Tags(json), new AzureLocation((string)json["location"]!))
    {
        var props = json["properties"];
        var planId = (string?)props?["serverFarmId"];
        AppServicePlanId = string.IsNullOrEmpty(planId) ? null : new ResourceIdentifier(planId);
        DefaultHostName = (string?)props?["defaultHostName"];
        SiteConfig = SiteConfigProperties.FromJson(props?["siteConfig"]);
        // Only the identity type is read; principal and tenant ids and user-assigned identities
        // stay unset, unlike the library, which fills them from the response.
        if ((string?)json["identity"]?["type"] is { } identityType)
        {
            Identity = new ManagedServiceIdentity(new ManagedServiceIdentityType(identityType));
        }
    }

    public ResourceIdentifier? AppServicePlanId { get; set; }
    public ManagedServiceIdentity? Identity { get; set; }
    public SiteConfigProperties? SiteConfig { get; set; }
    public string? DefaultHostName { get; }

    /// <summary>
    /// Tags are not sent, unlike the library, which includes them in the request body.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["location"] = Location.Name,
        ["identity"] = Identity is null ? null : new JsonObject { ["type"] = Identity.ManagedServiceIdentityType.ToString() },
        ["properties"] = new JsonObject
        {
            ["serverFarmId"] = AppServicePlanId?.ToString(),
            ["siteConfig"] = SiteConfig?.ToJson()
        }
    };

    internal static WebSiteData FromJson(JsonObject json) => new(json);
}

public class WebSiteCollection : ArmCollection
{
    protected WebSiteCollection() { }

    internal WebSiteCollection(ArmClient client, ResourceIdentifier resourceGroupId) : base(client, resourceGroupId) { }

    /// <summary>
    /// waitUntil is ignored: the one PUT's answer becomes an already completed operation, whereas
    /// the library polls the long-running create when asked to wait.
    /// </summary>
    public virtual async Task<ArmOperation<WebSiteResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string name, WebSiteData data, CancellationToken cancellationToken = default)
    {
        var id = WebSiteResource.CreateResourceIdentifier(Id.SubscriptionId!, Id.ResourceGroupName!, name);
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, id.ToString(), data.ToJson(), cancellationToken).ConfigureAwait(false);
        return new CompletedArmOperation<WebSiteResource>(response, new WebSiteResource(Client, WebSiteData.FromJson(AppServiceRest.Json(response))));
    }

    public virtual async Task<Response<WebSiteResource>> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var id = WebSiteResource.CreateResourceIdentifier(Id.SubscriptionId!, Id.ResourceGroupName!, name);
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, id.ToString(), null, cancellationToken).ConfigureAwait(false);
        return Response.FromValue(new WebSiteResource(Client, WebSiteData.FromJson(AppServiceRest.Json(response))), response);
    }
}

public class WebSiteResource : ArmResource
{
    private readonly WebSiteData? _data;

    public static ResourceIdentifier CreateResourceIdentifier(string subscriptionId, string resourceGroupName, string name) =>
        new($"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/sites/{name}");

    protected WebSiteResource() { }

    internal WebSiteResource(ArmClient client, WebSiteData data) : base(client, data.Id) => _data = data;

    public virtual WebSiteData Data => _data ?? throw new InvalidOperationException("The current instance does not have data, you must call Get first.");

    public virtual async Task<Response<Stream>> GetPublishingProfileXmlWithSecretsAsync(CsmPublishingProfile publishingProfileOptions, CancellationToken cancellationToken = default)
    {
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Post, Id + "/publishxml", publishingProfileOptions.ToJson(), cancellationToken).ConfigureAwait(false);
        return Response.FromValue(response.ContentStream!, response);
    }

    public virtual async Task<Response<WebSiteSlotResource>> GetWebSiteSlotAsync(string slot, CancellationToken cancellationToken = default)
    {
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, $"{Id}/slots/{slot}", null, cancellationToken).ConfigureAwait(false);
        return Response.FromValue(new WebSiteSlotResource(Client, WebSiteData.FromJson(AppServiceRest.Json(response))), response);
    }

    /// <summary>
    /// deleteMetrics and deleteEmptyServerFarm are ignored here, whereas the library sends them as
    /// query parameters of the delete request.
    /// </summary>
    public virtual Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, bool? deleteMetrics = null, bool? deleteEmptyServerFarm = null, CancellationToken cancellationToken = default) =>
        AppServiceRest.DeleteAsync(Pipeline, Endpoint, Id, cancellationToken);
}

public class WebSiteSlotResource : ArmResource
{
    private readonly WebSiteData? _data;

    protected WebSiteSlotResource() { }

    internal WebSiteSlotResource(ArmClient client, WebSiteData data) : base(client, data.Id) => _data = data;

    public virtual WebSiteData Data => _data ?? throw new InvalidOperationException("The current instance does not have data, you must call Get first.");

    public virtual async Task<Response<Stream>> GetPublishingProfileXmlWithSecretsSlotAsync(CsmPublishingProfile publishingProfileOptions, CancellationToken cancellationToken = default)
    {
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Post, Id + "/publishxml", publishingProfileOptions.ToJson(), cancellationToken).ConfigureAwait(false);
        return Response.FromValue(response.ContentStream!, response);
    }

    public virtual Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, bool? deleteMetrics = null, bool? deleteEmptyServerFarm = null, CancellationToken cancellationToken = default) =>
        AppServiceRest.DeleteAsync(Pipeline, Endpoint, Id, cancellationToken);
}
