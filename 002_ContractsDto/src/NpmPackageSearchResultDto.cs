/*
 * Wraps npm package info results in a list that starts empty.
 */
namespace Contracts.Dto;

public class NpmPackageSearchResultDto()
{
    public List<NpmPackageInfoDto> Results { get; set; } = [];
}
