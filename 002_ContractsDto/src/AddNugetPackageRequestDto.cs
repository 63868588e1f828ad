namespace Contracts.Dto;

/// <summary>
/// Either Packages or the single PackageId/Version pair names what to add.
/// </summary>
public class AddNugetPackageRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? TargetProject { get; set; }
    public string? PackageId { get; set; }
    public string? Version { get; set; }
    public List<NugetPackageToAddDto>? Packages { get; set; }
}

public class NugetPackageToAddDto
{
    public string PackageId { get; set; } = string.Empty;
    public string? Version { get; set; }
}
