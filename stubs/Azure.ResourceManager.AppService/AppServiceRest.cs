// Stand-in for the NuGet package Azure.ResourceManager.AppService (no registry here serves it):
// only the types and members App.Local calls. Every call is a Resource Manager REST request sent
// through the ArmClient's own pipeline, so it goes wherever the ArmClientOptions point.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.ResourceManager.AppService;

internal static class AppServiceRest
{
    internal const string ApiVersion = "2023-12-01";

    internal static async Task<Response> SendAsync(HttpPipeline pipeline, Uri endpoint, RequestMethod method, string path, JsonNode? body, CancellationToken cancellationToken)
    {
        var message = pipeline.CreateMessage();
        var request = message.Request;
        request.Method = method;
        var uri = new RequestUriBuilder();
        uri.Reset(endpoint);
        uri.AppendPath(path, false);
        uri.AppendQuery("api-version", ApiVersion, true);
        request.Uri = uri;
        request.Headers.Add("Accept", "application/json");
        if (body is not null)
        {
            request.Headers.Add("Content-Type", "application/json");
            request.Content = RequestContent.Create(BinaryData.FromString(body.ToJsonString()));
        }
        await pipeline.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var response = message.Response;
        // Any status of 400 or more throws and everything below is returned as is, whereas the
        // library's calls accept only each operation's expected codes, such as 200 or 201, and
        // throw on the rest.
        if (response.Status >= 400)
        {
            throw new RequestFailedException(response);
        }
        return response;
    }

    internal static JsonObject Json(Response response) => JsonNode.Parse(response.Content.ToString())!.AsObject();

    internal static async Task<ArmOperation> DeleteAsync(HttpPipeline pipeline, Uri endpoint, ResourceIdentifier id, CancellationToken cancellationToken)
    {
        var response = await SendAsync(pipeline, endpoint, RequestMethod.Delete, id.ToString(), null, cancellationToken).ConfigureAwait(false);
        return new CompletedArmOperation(response);
    }

    internal static IDictionary<string, string> Tags(JsonObject json)
    {
        var tags = new Dictionary<string, string>();
        if (json["tags"] is JsonObject t)
        {
            foreach (var (k, v) in t) tags[k] = v?.GetValue<string>() ?? "";
        }
        return tags;
    }
}

/// <summary>The stand-in's Resource Manager answers create, update and delete at once, so every operation is already complete.</summary>
internal sealed class CompletedArmOperation : ArmOperation
{
    private readonly Response _response;
    public CompletedArmOperation(Response response) => _response = response;
    public override string Id => _response.ClientRequestId ?? "";
    public override bool HasCompleted => true;
    public override Response GetRawResponse() => _response;
    public override Response UpdateStatus(CancellationToken cancellationToken = default) => _response;
    public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new(_response);
}

internal sealed class CompletedArmOperation<T> : ArmOperation<T>
{
    private readonly Response _response;
    private readonly T _value;
    public CompletedArmOperation(Response response, T value) { _response = response; _value = value; }
    public override string Id => _response.ClientRequestId ?? "";
    public override T Value => _value;
    public override bool HasValue => true;
    public override bool HasCompleted => true;
    public override Response GetRawResponse() => _response;
    public override Response UpdateStatus(CancellationToken cancellationToken = default) => _response;
    public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new(_response);
}
