namespace Contracts.Domain.Enums;

/// <summary>
/// Canonical local Git failure classification for local-only operations.
/// </summary>
public enum LocalGitFailureKind
{
    /// <summary>
    /// FileLockOrAccessDenied is zero and is the default when no kind is set.
    /// </summary>
    FileLockOrAccessDenied,
    UntrackedFilesBlocking
}
