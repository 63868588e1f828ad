/*
 * A search query whose prerelease flag, page, page size and version cap are all optional and null
 * when unset.
 */
namespace Contracts.Dto;

public class NugetPackageSearchRequestDto
{
    public string Query { get; set; } = string.Empty;
    public bool? IncludePrerelease { get; set; }
    public int? Page { get; set; }
    public int? PageSize { get; set; }
    public int? MaxVersionsPerPackage { get; set; }
}
