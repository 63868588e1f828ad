namespace Contracts.Dto;

/// <summary>
/// Either Packages or the single PackageName/Version pair names what to add.
/// </summary>
public class AddNpmPackageRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? PackageName { get; set; }
    public string? Version { get; set; }
    public List<NpmPackageToAddDto>? Packages { get; set; }
}
