using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Contracts.Domain.Logic.ApplicationResources;
using Contracts.Dto;

namespace App.Local.Accessors;

/// <summary>
/// Supabase Management API (v1) on the Supabase API base-URL setting, called with the user's personal
/// access token as bearer. A failed call throws with the API's answer, except where a result says so.
/// </summary>
public class LocalSupabaseApiAccessor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalAppConfiguration _config;

    public LocalSupabaseApiAccessor(IHttpClientFactory httpClientFactory, LocalAppConfiguration config)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
    }

    public class CreateProjectResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ProjectId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
    }

    /// <summary>A token is valid when the API lists the projects with it.</summary>
    public async Task<bool> IsPatValidAsync(string? pat)
    {
        if (string.IsNullOrWhiteSpace(pat)) return false;
        using var response = await SendAsync(HttpMethod.Get, "/v1/projects", pat);
        return response.IsSuccessStatusCode;
    }

    public async Task<CreateProjectResult> CreateProjectAsync(string name, string dbPassword, string organizationId, string region, string pat)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/projects", pat, new { name, db_pass = dbPassword, organization_id = organizationId, region });
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            return new CreateProjectResult { Success = false, ErrorMessage = $"Supabase API error ({(int)response.StatusCode}): {body}" };
        }
        using var doc = JsonDocument.Parse(body);
        return new CreateProjectResult
        {
            Success = true,
            ProjectId = doc.RootElement.GetProperty("id").GetString(),
            ProjectName = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? name : name
        };
    }

    /// <summary>Polls the project every 5 s until it is ACTIVE_HEALTHY, for up to 10 minutes.</summary>
    public async Task WaitForProjectToBeReady(string projectRef, string pat)
    {
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (true)
        {
            using (var project = await GetJsonAsync($"/v1/projects/{projectRef}", pat))
            {
                if (project.RootElement.TryGetProperty("status", out var status) && status.GetString() == "ACTIVE_HEALTHY") return;
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Supabase project {projectRef} was not ready after 10 minutes.");
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    public async Task<string> GetDatabaseHostAsync(string projectRef, string pat)
    {
        using var project = await GetJsonAsync($"/v1/projects/{projectRef}", pat);
        return project.RootElement.GetProperty("database").GetProperty("host").GetString() ?? string.Empty;
    }

    /// <summary>API keys (publishable/secret and the legacy anon/service_role) and the JWT secret.</summary>
    public async Task<SupabaseKeysDto> GetApiKeysAsync(string projectRef, string pat)
    {
        var keys = new SupabaseKeysDto();
        using (var list = await GetJsonAsync($"/v1/projects/{projectRef}/api-keys?reveal=true", pat))
        {
            foreach (var key in list.RootElement.EnumerateArray())
            {
                var value = key.TryGetProperty("api_key", out var v) ? v.GetString() : null;
                var type = key.TryGetProperty("type", out var t) ? t.GetString() : null;
                switch (type == "legacy" || type is null ? key.GetProperty("name").GetString() : type)
                {
                    case "anon": keys.AnonKey = value; break;
                    case "service_role": keys.ServiceRoleKey = value; break;
                    case "publishable": keys.PublishableKey ??= value; break;
                    case "secret": keys.SecretKey ??= value; break;
                }
            }
        }
        using (var postgrest = await GetJsonAsync($"/v1/projects/{projectRef}/postgrest", pat))
        {
            keys.JwtKey = postgrest.RootElement.TryGetProperty("jwt_secret", out var jwt) ? jwt.GetString() : null;
        }
        return keys;
    }

    /// <summary>Deletes the project and returns the API's answer as JSON text.</summary>
    public async Task<string> DeleteProjectAsync(string projectRef, string pat)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/v1/projects/{projectRef}", pat);
        return await ReadSuccessAsync(response);
    }

    /// <summary>Sets the auth site URL and the redirect allow-list.</summary>
    public async Task ConfigureAuthUrlsAsync(string projectRef, string siteUrl, IEnumerable<string> redirectUrls, string pat)
    {
        using var response = await SendAsync(HttpMethod.Patch, $"/v1/projects/{projectRef}/config/auth", pat,
            new { site_url = siteUrl, uri_allow_list = string.Join(",", redirectUrls) });
        await ReadSuccessAsync(response);
    }

    public async Task<IEnumerable<SupabaseOrganization>> ListOrganizationsAsync(string pat)
    {
        using var orgs = await GetJsonAsync("/v1/organizations", pat);
        return orgs.RootElement.EnumerateArray().Select(ToOrganization).ToList();
    }

    public async Task<SupabaseOrganization> CreateOrganizationAsync(string name, string pat)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/organizations", pat, new { name });
        using var org = JsonDocument.Parse(await ReadSuccessAsync(response));
        return ToOrganization(org.RootElement);
    }

    private static SupabaseOrganization ToOrganization(JsonElement o) => new()
    {
        Id = o.TryGetProperty("id", out var id) ? id.GetString() : null,
        Name = o.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty
    };

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string pat, object? body = null)
    {
        using var request = new HttpRequestMessage(method, _config.SupabaseApiBaseUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pat);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }
        return await _httpClientFactory.CreateClient().SendAsync(request);
    }

    private async Task<JsonDocument> GetJsonAsync(string path, string pat)
    {
        using var response = await SendAsync(HttpMethod.Get, path, pat);
        return JsonDocument.Parse(await ReadSuccessAsync(response));
    }

    private static async Task<string> ReadSuccessAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Supabase API error ({(int)response.StatusCode}): {body}", null, response.StatusCode);
        }
        return body;
    }
}
