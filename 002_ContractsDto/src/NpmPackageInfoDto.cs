namespace Contracts.Dto;

/// <summary>
/// An npm package found by a search.
/// </summary>
public class NpmPackageInfoDto
{
    public string Name { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Description { get; set; }
    public List<string> Versions { get; set; } = [];
}
