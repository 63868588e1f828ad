/*
 * Search requests over a project's code, one at a time or batched, with the results they return.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto;

public class FindInCodebaseRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    /// <summary>
    /// Limits the search to one file; null searches the whole codebase.
    /// </summary>
    public string? FilePath { get; set; }
}

public class FindInCodebaseResponseDto
{
    public List<SearchResultDto> Results { get; set; } = new();
    public string? Message { get; set; }
}

public class FindInCodebaseBatchRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// Each entry is a FindToolRequest describing one search of the batch.
    /// </summary>
    public List<FindToolRequest> Requests { get; set; } = new();
}

public class FindInCodebaseBatchResponseDto
{
    /// <summary>
    /// Batched results reuse the single-search response shape, each with its own results and
    /// message.
    /// </summary>
    public List<FindInCodebaseResponseDto> Results { get; set; } = new();
}
