using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using App.Local.Utilities;
using App.ServiceInvoker;

namespace App.Local.Accessors;

/// <summary>
/// Calls the cloud's managers: POST {cloud}/api/{serviceName}/{methodName} with the payload as JSON and
/// the caller's bearer token, and reads the answer as <typeparamref name="T"/>.
/// </summary>
public class CloudServiceAccessor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalAppConfiguration _config;
    private readonly LocalUserContextService _userContext;

    public CloudServiceAccessor(IHttpClientFactory httpClientFactory, LocalAppConfiguration config, LocalUserContextService userContext)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
        _userContext = userContext;
    }

    /// <summary>
    /// A failed call throws, unless <paramref name="handleResponse"/> is false: then the cloud's failure
    /// answer comes back as the result (read as <typeparamref name="T"/>, or default when it is not one).
    /// The preflight and encoding flags are the cloud's concern and change nothing here.
    /// </summary>
    public async Task<T> InvokeCloudMethodAsync<T>(string serviceName, string methodName, object? payload,
        bool skipSupabasePreflight = false, bool skipAzurePreflight = false, bool encodeResult = false, bool handleResponse = true)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_config.CloudBaseUrl.TrimEnd('/')}/api/{serviceName}/{methodName}")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonDefaults.Options), Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrEmpty(_userContext.AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _userContext.AccessToken);
        }

        using var response = await _httpClientFactory.CreateClient().SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            if (handleResponse)
            {
                throw new HttpRequestException($"{serviceName}.{methodName} failed ({(int)response.StatusCode}): {body}", null, response.StatusCode);
            }
            try
            {
                return JsonSerializer.Deserialize<T>(body, JsonDefaults.Options)!;
            }
            catch (JsonException)
            {
                return default!;
            }
        }
        return string.IsNullOrWhiteSpace(body) ? default! : JsonSerializer.Deserialize<T>(body, JsonDefaults.Options)!;
    }
}
