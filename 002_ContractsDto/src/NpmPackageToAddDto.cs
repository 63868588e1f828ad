/*
 * Names an npm package with an optional version, null when unspecified.
 */
namespace Contracts.Dto;

public class NpmPackageToAddDto
{
    public string PackageName { get; set; } = string.Empty;
    public string? Version { get; set; }
}
