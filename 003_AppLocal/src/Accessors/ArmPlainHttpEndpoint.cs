using Azure.Core;
using Azure.Core.Pipeline;
using Azure.ResourceManager;

namespace App.Local.Accessors;

/// <summary>
/// The Azure SDK sends bearer tokens over https only. When the Resource Manager setting is a plain-http
/// address (the stand-in on this machine), each request is marked https for that check and sent as http.
/// An https setting is left as it is.
/// </summary>
public static class ArmPlainHttpEndpoint
{
    public static ArmClientOptions Allow(ArmClientOptions options)
    {
        if (options.Environment?.Endpoint.Scheme == Uri.UriSchemeHttp)
        {
            options.AddPolicy(new MarkHttpsPolicy(), HttpPipelinePosition.PerCall);
            options.AddPolicy(new SendAsHttpPolicy(), HttpPipelinePosition.BeforeTransport);
        }
        return options;
    }

    private sealed class MarkHttpsPolicy : HttpPipelineSynchronousPolicy
    {
        public override void OnSendingRequest(HttpMessage message) => message.Request.Uri.Scheme = Uri.UriSchemeHttps;
    }

    /// <summary>Sends as http, then marks the request https again for a retry's token check.</summary>
    private sealed class SendAsHttpPolicy : HttpPipelinePolicy
    {
        public override void Process(HttpMessage message, ReadOnlyMemory<HttpPipelinePolicy> pipeline)
        {
            message.Request.Uri.Scheme = Uri.UriSchemeHttp;
            try { ProcessNext(message, pipeline); }
            finally { message.Request.Uri.Scheme = Uri.UriSchemeHttps; }
        }

        public override async ValueTask ProcessAsync(HttpMessage message, ReadOnlyMemory<HttpPipelinePolicy> pipeline)
        {
            message.Request.Uri.Scheme = Uri.UriSchemeHttp;
            try { await ProcessNextAsync(message, pipeline); }
            finally { message.Request.Uri.Scheme = Uri.UriSchemeHttps; }
        }
    }
}
