namespace Contracts.Domain.Enums;

public enum TaskStatus
{
    /// <summary>
    /// InReview and NeedsChanges come after Complete, so numeric order does not follow the workflow
    /// order.
    /// </summary>
    Planned,
    InProgress,
    MergeBlocked,
    Complete,

    InReview,

    //state where bug fixer finds back issues
    NeedsChanges
}
