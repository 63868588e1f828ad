/*
 * Runs a batch of file-system operations on a project and reports one result per operation, keyed
 * by Index, with the files it regenerated.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.RepoFs;

/// <summary>
/// Operations run in order; with AcceptedOperationIndexes set, only those indexes run.
/// </summary>
public class BatchedRepoFsRequestDto
{
    public string? ProjectName { get; set; }
    public List<BatchedRepoFsOperationItemDto> Operations { get; set; } = new();
    /// <summary>
    /// Null runs every operation; any enumerable of indexes is accepted.
    /// </summary>
    public IEnumerable<int>? AcceptedOperationIndexes { get; set; }
}

public class BatchedRepoFsOperationItemDto
{
    public BatchedRepoFsOperation Operation { get; set; }
    /// <summary>
    /// Args is nullable, and which of its fields matter depends on Operation.
    /// </summary>
    public BatchedRepoFsToolArgsDto? Args { get; set; }
}

public class BatchedRepoFsResponseDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<BatchedRepoFsOperationResultDto> Results { get; set; } = new();
}

public class BatchedRepoFsOperationResultDto
{
    public int Index { get; set; }
    public BatchedRepoFsOperation Operation { get; set; }
    public bool Success { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? Error { get; set; }
    /// <summary>
    /// Files regenerated by this operation; the list starts empty.
    /// </summary>
    public List<string> RegeneratedFiles { get; set; } = new();
}
