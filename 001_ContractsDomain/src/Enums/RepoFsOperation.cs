namespace Contracts.Domain.Enums;

/// <summary>
/// Repository-relative filesystem operations accepted by the <c>repoFs</c> tool.
/// </summary>
public enum RepoFsOperation
{
    /// <summary>
    /// AddFile is zero; adding a member anywhere but the end shifts the numbers of later members.
    /// </summary>
    AddFile,
    DeleteFile,
    RenameFile,
    MoveFile,
    AddDirectory,
    DeleteDirectory,
    RenameDirectory,
    MoveDirectory,
}
