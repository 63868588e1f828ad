namespace Contracts.Dto.RepoFs;

/// <summary>
/// Arguments of one batched operation; which fields apply depends on the operation.
/// </summary>
public class BatchedRepoFsToolArgsDto
{
    public string? FilePath { get; set; }
    public string? NewContent { get; set; }
    public string? UnifiedDiff { get; set; }
    public string? SourceFilePath { get; set; }
    public string? TargetFilePath { get; set; }
    public string? DirectoryPath { get; set; }
    public bool? ConfirmDelete { get; set; }
    public string? SourceDirectoryPath { get; set; }
    public string? TargetDirectoryPath { get; set; }
}
