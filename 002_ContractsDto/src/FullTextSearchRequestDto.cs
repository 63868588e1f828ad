/*
 * A plain text search over a named project and the list of matches it returns.
 */
namespace Contracts.Dto;

public class FullTextSearchRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
}

public class FullTextSearchResponseDto
{
    public List<SearchResultDto> Results { get; set; } = new();
}
