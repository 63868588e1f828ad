/*
 * Asks to preview a batch of file-system operations on a project and answers with a preview item
 * or a failure for each operation, each tied back to it by Index.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsPreviewRequestDto
{
    public string? ProjectName { get; set; }
    /// <summary>
    /// Entries may be null here, unlike in the operations list of the run request.
    /// </summary>
    public List<BatchedRepoFsOperationItemDto?> Operations { get; set; } = new();
}

public class BatchedRepoFsPreviewResponseDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<BatchedRepoFsPreviewItemDto> Items { get; set; } = new();
    public List<BatchedRepoFsPreviewFailureDto> Failures { get; set; } = new();
}

public class BatchedRepoFsPreviewItemDto
{
    /// <summary>
    /// Position of the operation in the request's list.
    /// </summary>
    public int Index { get; set; }
    public BatchedRepoFsOperation Operation { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ActionTag { get; set; } = string.Empty;
    public string PathDisplay { get; set; } = string.Empty;
    /// <summary>
    /// Nullable text of the file before and after the operation.
    /// </summary>
    public string? OriginalContent { get; set; }
    public string? NewContent { get; set; }
}

public class BatchedRepoFsPreviewFailureDto
{
    public int Index { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? Error { get; set; }
}
