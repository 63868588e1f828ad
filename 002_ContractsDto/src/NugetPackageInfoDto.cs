namespace Contracts.Dto;

/// <summary>
/// A NuGet package found by a search.
/// </summary>
public class NugetPackageInfoDto
{
}
