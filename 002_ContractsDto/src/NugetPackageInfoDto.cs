namespace Contracts.Dto;

/// <summary>
/// A NuGet package found by a search.
/// </summary>
public class NugetPackageInfoDto
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<string> Versions { get; set; } = [];
}
