namespace Contracts.Domain.Enums;

/// <summary>
/// How Git state the UI must resolve before expecting a clean working tree.
/// </summary>
public enum LocalGitConflictKind
{
    /// <summary>
    /// MergeInProgress is zero and is the default when no kind is set.
    /// </summary>
    MergeInProgress,
    StashApply,
    UnknownUnmerged
}
