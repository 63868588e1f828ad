/*
 * Outcome of adding NuGet packages: an overall flag and message, the project file text before and
 * after, the install log, and one item per package.
 */
namespace Contracts.Dto;

public class AddNugetPackageResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string CsprojPath { get; set; } = string.Empty;
    public string BeforeCsproj { get; set; } = string.Empty;
    public string AfterCsproj { get; set; } = string.Empty;
    public string InstallLog { get; set; } = string.Empty;
    public List<AddNugetPackageResultItemDto> PackageResults { get; set; } = new();
}

/// <summary>
/// Each package carries its own success flag and message, apart from the overall result.
/// </summary>
public class AddNugetPackageResultItemDto
{
    public string PackageId { get; set; } = string.Empty;
    public string? Version { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}
