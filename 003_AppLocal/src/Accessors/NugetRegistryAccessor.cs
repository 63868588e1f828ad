/*
 * Searches NuGet packages through the v3 search service and maps each hit to a package DTO. The
 * request's page number and page size become the service's skip and take. The version list of each
 * hit is reversed and cut short. The JSON reply is parsed with JsonDocument and read field by
 * field.
 */
using System.Text.Json;
using Contracts.Dto;

namespace App.Local.Accessors;

/// <summary>
/// NuGet package search through the v3 search service (<see cref="LocalAppConfiguration.NugetSearchUrl"/>).
/// </summary>
public class NugetRegistryAccessor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalAppConfiguration _config;

    public NugetRegistryAccessor(IHttpClientFactory httpClientFactory, LocalAppConfiguration config)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
    }

    public async Task<NugetPackageSearchResultDto> SearchAsync(NugetPackageSearchRequestDto request)
    {
        // The page size defaults to 20. Page numbers start at 1, and zero or a negative page is
        // clamped to the first page. For example, page 3 with size 20 gives skip 40.
        var take = request.PageSize ?? 20;
        var skip = Math.Max(0, (request.Page ?? 1) - 1) * take;
        // A null query is sent as an empty q. The prerelease flag is written as lowercase "true"
        // or "false", as the query string expects.
        var url = $"{_config.NugetSearchUrl.TrimEnd('/')}/query?q={Uri.EscapeDataString(request.Query ?? string.Empty)}"
            + $"&skip={skip}&take={take}&prerelease={(request.IncludePrerelease ?? false).ToString().ToLowerInvariant()}&semVerLevel=2.0.0";
        using var doc = JsonDocument.Parse(await _httpClientFactory.CreateClient().GetStringAsync(url));
        var result = new NugetPackageSearchResultDto();
        // GetProperty throws when "data" is missing, and so does a hit without "id" or "version".
        // Description and versions are optional.
        foreach (var item in doc.RootElement.GetProperty("data").EnumerateArray())
        {
            result.Results.Add(new NugetPackageInfoDto
            {
                Id = item.GetProperty("id").GetString() ?? string.Empty,
                Version = item.GetProperty("version").GetString() ?? string.Empty,
                Description = item.TryGetProperty("description", out var d) ? d.GetString() : null,
                Versions = item.TryGetProperty("versions", out var vs)
                    ? vs.EnumerateArray().Select(v => v.GetProperty("version").GetString() ?? string.Empty).Reverse()
                        .Take(request.MaxVersionsPerPackage ?? 5).ToList()
                    : new List<string>()
            });
        }

        return result;
    }
}
