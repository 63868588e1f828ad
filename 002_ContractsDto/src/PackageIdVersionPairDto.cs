/*
 * Package purpose with nullable identifier and version; purpose starts as empty string.
 */
namespace Contracts.Dto;

public class PackageIdVersionPairDto
{
    public string Purpose { get; set; } = string.Empty;
    public string? PackageIdentifier { get; set; }
    public string? Version { get; set; }
}
