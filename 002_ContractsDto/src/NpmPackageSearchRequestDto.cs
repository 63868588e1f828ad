/*
 * A search query with an optional result size and a per-package version cap of five by default.
 */
namespace Contracts.Dto;

public class NpmPackageSearchRequestDto
{
    public string Query { get; set; } = string.Empty;
    public int? Size { get; set; }
    public int MaxVersionsPerPackage { get; set; } = 5;
}
