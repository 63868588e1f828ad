/*
 * Outcome of adding npm packages: an overall flag and message, the package.json text before and
 * after, the install log, and one item per package.
 */
namespace Contracts.Dto;

public class AddNpmPackageResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string PackageJsonPath { get; set; } = string.Empty;
    public string BeforePackageJson { get; set; } = string.Empty;
    public string AfterPackageJson { get; set; } = string.Empty;
    public string InstallLog { get; set; } = string.Empty;
    public List<AddNpmPackageResultItemDto> PackageResults { get; set; } = new();
}

/// <summary>
/// Each package carries its own success flag and message, apart from the overall result.
/// </summary>
public class AddNpmPackageResultItemDto
{
    public string PackageName { get; set; } = string.Empty;
    public string? Version { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}
