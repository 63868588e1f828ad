namespace Contracts.Domain.Enums;

/// <summary>
/// Canonical workspace git failure classification used for stable client CTAs (see ChangeEvents.md).
/// New members extend the protocol contract — update ChangeEvents.md when adding values.
/// </summary>
public enum GitFailureKind
{
    /// <summary>
    /// Unknown is zero and serves as the fallback when a failure matches no other kind; append new
    /// members at the end to keep existing numbers.
    /// </summary>
    Unknown,
    MergeConflicts,
    UncommittedChanges,
    UntrackedFilesBlocking,
    RebaseInProgress,
    DetachedHead,
    LockContention,
    AuthenticationOrRemoteError,
    NonFastForwardPush
}
