/*
 * Queries the npm registry over HttpClient from IHttpClientFactory. SearchAsync calls the search
 * endpoint, then loads each hit's full package document to list its versions. The existence and
 * version checks share GetPackageDocumentAsync, which logs each request's status into the caller's
 * debugLogs list, returns null on 404 and throws on other failures.
 */
using System.Net;
using System.Text.Json;
using Contracts.Dto;

namespace App.Local.Accessors;

/// <summary>
/// Talks to the npm registry: package search (<see cref="LocalAppConfiguration.NpmSearchUrl"/>, the
/// registry's /-/v1/search) and package documents (<see cref="LocalAppConfiguration.NpmRegistryUrl"/>).
/// </summary>
public class NpmRegistryAccessor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalAppConfiguration _config;

    public NpmRegistryAccessor(IHttpClientFactory httpClientFactory, LocalAppConfiguration config)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
    }

    public async Task<NpmPackageSearchResultDto> SearchAsync(NpmPackageSearchRequestDto request)
    {
        // The query is URL-escaped, and a null query becomes empty. size is added only when the
        // request sets it.
        var url = $"{_config.NpmSearchUrl.TrimEnd('/')}/-/v1/search?text={Uri.EscapeDataString(request.Query ?? string.Empty)}"
            + (request.Size is int size ? $"&size={size}" : string.Empty);
        using var doc = JsonDocument.Parse(await _httpClientFactory.CreateClient().GetStringAsync(url));
        var result = new NpmPackageSearchResultDto();
        foreach (var obj in doc.RootElement.GetProperty("objects").EnumerateArray())
        {
            var pkg = obj.GetProperty("package");
            var name = pkg.GetProperty("name").GetString() ?? string.Empty;
            // Makes one extra full-document request per result, one after another. Its debug log
            // goes into a list that is thrown away.
            var versions = await GetVersionsAsync(name, new List<string>());
            result.Results.Add(new NpmPackageInfoDto
            {
                Name = name,
                Version = pkg.TryGetProperty("version", out var v) ? v.GetString() : null,
                Description = pkg.TryGetProperty("description", out var d) ? d.GetString() : null,
                Versions = versions?.Take(Math.Max(0, request.MaxVersionsPerPackage)).ToList() ?? new List<string>()
            });
        }

        return result;
    }

    /// <summary>True when the version (or dist-tag) exists; a range such as ^1.2 matches any version it starts with.</summary>
    public async Task<bool> PackageVersionExistsAsync(string name, string version, List<string> debugLogs)
    {
        var doc = await GetPackageDocumentAsync(name, debugLogs);
        if (doc is null) return false;
        // Disposed here rather than at declaration, because the document may be null.
        using (doc)
        {
            var root = doc.RootElement;
            // Dist-tags such as "latest" count as existing versions.
            if (root.TryGetProperty("dist-tags", out var tags) && tags.TryGetProperty(version, out _)) return true;
            // GetProperty throws when the document has no versions object.
            var versions = root.GetProperty("versions").EnumerateObject().Select(p => p.Name).ToList();
            if (versions.Contains(version)) return true;
            var prefix = version.TrimStart('^', '~', '=', '>', 'v', ' ');
            // Leading range characters are stripped and the rest is matched as a plain string
            // prefix. Example: "^1.2" gives "1.2", which matches "1.2.0" and also "1.20.0". An
            // exact version that was not found has nothing stripped, so the result is false.
            return prefix != version && versions.Any(v => v.StartsWith(prefix, StringComparison.Ordinal));
        }
    }

    public async Task<string?> TryResolveLatestVersionAsync(string name, List<string> debugLogs)
    {
        using var doc = await GetPackageDocumentAsync(name, debugLogs);
        return doc != null && doc.RootElement.TryGetProperty("dist-tags", out var tags) && tags.TryGetProperty("latest", out var latest)
            ? latest.GetString()
            : null;
    }

    public async Task<bool> PackageExistsAsync(string name, List<string> debugLogs)
    {
        using var doc = await GetPackageDocumentAsync(name, debugLogs);
        return doc != null;
    }

    /// <summary>The package's versions, newest first by the publish times of the (full) document's time entries.</summary>
    private async Task<List<string>?> GetVersionsAsync(string name, List<string> debugLogs)
    {
        // Asks for the full document, because the ordering below reads its time map.
        using var doc = await GetPackageDocumentAsync(name, debugLogs, abbreviated: false);
        var time = doc?.RootElement.GetProperty("time");
        return doc?.RootElement.GetProperty("versions").EnumerateObject().Select(p => p.Name)
            .OrderByDescending(v => time!.Value.TryGetProperty(v, out var t) ? t.GetDateTimeOffset() : DateTimeOffset.MinValue).ToList();
    }

    /// <summary>The abbreviated (or full) package document, or null when the registry does not know the package.</summary>
    private async Task<JsonDocument?> GetPackageDocumentAsync(string name, List<string> debugLogs, bool abbreviated = true)
    {
        // Scoped names keep the '@' and encode the slash. Example: "@scope/pkg" becomes
        // "@scope%2Fpkg".
        var url = $"{_config.NpmRegistryUrl.TrimEnd('/')}/{name.Replace("/", "%2F")}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // This Accept header asks the registry for the abbreviated install metadata.
        if (abbreviated) req.Headers.Accept.ParseAdd("application/vnd.npm.install-v1+json");
        using var res = await _httpClientFactory.CreateClient().SendAsync(req);
        // Logged before the status checks, so 404s and failures are also recorded.
        debugLogs.Add($"[Debug] GET {url}: {(int)res.StatusCode}");
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        // Any failure other than 404 throws HttpRequestException.
        res.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync());
    }
}
