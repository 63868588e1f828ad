namespace Contracts.Dto;

/// <summary>
/// An npm package found by a search.
/// </summary>
public class NpmPackageInfoDto
{
}
