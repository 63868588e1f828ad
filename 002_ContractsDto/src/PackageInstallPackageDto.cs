/*
 * Package entry: identifier and purpose default empty; version stays null unless set.
 */
namespace Contracts.Dto;

public class PackageInstallPackageDto
{
    public string PackageIdentifier { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string Purpose { get; set; } = string.Empty;
}
