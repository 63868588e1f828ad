/*
 * Wraps NuGet package info results in a list that starts empty.
 */
namespace Contracts.Dto;

public class NugetPackageSearchResultDto()
{
    public List<NugetPackageInfoDto> Results { get; set; } = [];
}
