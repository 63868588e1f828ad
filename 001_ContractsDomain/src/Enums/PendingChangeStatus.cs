namespace Contracts.Domain.Enums;

/// <summary>
/// Additional Change Status: A file may be tracked as added/updated/Deleted because it may be new to the current branch versus main.
/// In addition a subset may be marked as not committed (IsPendingCommit) and further generalized PendingChangeStatus to indicate the user may choose the finalize, or discard the change.
/// It can be exposed in a unified view of all changes, and it can be committed, or the change thrown away. The PendingChangeStatus property clarifies this Change mutability.
/// </summary>
public enum PendingChangeStatus
{
    /// <summary>
    /// None is zero and means the file has no uncommitted change to finalize or discard. The other
    /// members match DiffType names and numbers; DiffType adds Renamed after them.
    /// </summary>
    None,
    Added,
    Updated,
    Deleted
}
