/*
 * Arguments for repository file-system operations, grouped into single-file edits, file moves,
 * folder operations and folder moves. Every field is nullable.
 */
namespace Contracts.Domain.Logic;

public class RepoFsToolArgs
{
    // single-file ops
    public string? FilePath { get; set; }
    public string? NewContent { get; set; }
    public string? Explanation { get; set; }

    // move/rename support
    public string? SourceFilePath { get; set; }
    public string? TargetFilePath { get; set; }

    // folder ops
    public string? DirectoryPath { get; set; }
    public bool? ConfirmDelete { get; set; }
    
    // folder-level move/rename support
    public string? SourceDirectoryPath { get; set; }
    public string? TargetDirectoryPath { get; set; }
}
