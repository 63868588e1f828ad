// Stand-in for the App Service plan types of the NuGet package Azure.ResourceManager.AppService
// (Microsoft.Web/serverfarms), only the members App.Local calls.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Models;

namespace Azure.ResourceManager.AppService;

public class AppServicePlanData : TrackedResourceData
{
    public AppServicePlanData(AzureLocation location) : base(location) { }

    private AppServicePlanData(JsonObject json)
        : base(new ResourceIdentifier((string)json["id"]!), (string?)json["name"], new ResourceType("Microsoft.Web/serverfarms"), null, AppServiceRest.Tags(json), new AzureLocation((string)json["location"]!))
    {
        Sku = AppServiceSkuDescription.FromJson(json["sku"]);
        Kind = (string?)json["kind"];
        IsReserved = (bool?)json["properties"]?["reserved"];
    }

    public AppServiceSkuDescription? Sku { get; set; }
    public string? Kind { get; set; }
    public bool? IsReserved { get; set; }

    /// <summary>
    /// Tags are not sent, unlike the library, which includes the data's tags in the request body.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["location"] = Location.Name,
        ["kind"] = Kind,
        ["sku"] = Sku?.ToJson(),
        ["properties"] = new JsonObject { ["reserved"] = IsReserved }
    };

    internal static AppServicePlanData FromJson(JsonObject json) => new(json);
}

public class AppServicePlanCollection : ArmCollection
{
    protected AppServicePlanCollection() { }

    internal AppServicePlanCollection(ArmClient client, ResourceIdentifier resourceGroupId) : base(client, resourceGroupId) { }

    /// <summary>
    /// waitUntil is ignored: one PUT is sent and its answer becomes an already completed operation,
    /// whereas the library polls the long-running operation when asked to wait for completion.
    /// </summary>
    public virtual async Task<ArmOperation<AppServicePlanResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string name, AppServicePlanData data, CancellationToken cancellationToken = default)
    {
        var id = AppServicePlanResource.CreateResourceIdentifier(Id.SubscriptionId!, Id.ResourceGroupName!, name);
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, id.ToString(), data.ToJson(), cancellationToken).ConfigureAwait(false);
        return new CompletedArmOperation<AppServicePlanResource>(response, new AppServicePlanResource(Client, AppServicePlanData.FromJson(AppServiceRest.Json(response))));
    }

    public virtual Task<Response<AppServicePlanResource>> GetAsync(string name, CancellationToken cancellationToken = default) =>
        new AppServicePlanResource(Client, AppServicePlanResource.CreateResourceIdentifier(Id.SubscriptionId!, Id.ResourceGroupName!, name)).GetAsync(cancellationToken);
}

public class AppServicePlanResource : ArmResource
{
    private readonly AppServicePlanData? _data;

    public static ResourceIdentifier CreateResourceIdentifier(string subscriptionId, string resourceGroupName, string name) =>
        new($"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Web/serverfarms/{name}");

    protected AppServicePlanResource() { }

    internal AppServicePlanResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }

    internal AppServicePlanResource(ArmClient client, AppServicePlanData data) : base(client, data.Id) => _data = data;

    public virtual AppServicePlanData Data => _data ?? throw new InvalidOperationException("The current instance does not have data, you must call Get first.");

    public virtual async Task<Response<AppServicePlanResource>> GetAsync(CancellationToken cancellationToken = default)
    {
        var response = await AppServiceRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, Id.ToString(), null, cancellationToken).ConfigureAwait(false);
        return Response.FromValue(new AppServicePlanResource(Client, AppServicePlanData.FromJson(AppServiceRest.Json(response))), response);
    }

    public virtual Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default) =>
        AppServiceRest.DeleteAsync(Pipeline, Endpoint, Id, cancellationToken);
}
