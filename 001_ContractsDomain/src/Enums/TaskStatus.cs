namespace Contracts.Domain.Enums;

public enum TaskStatus
{
    /// <summary>
    /// InReview and Reopened come after Complete, so numeric order does not follow the workflow
    /// order.
    /// </summary>
    ToStart,
    InProgress,
    MergeBlocked,
    Complete,

    InReview,

    //state where bug fixer finds back issues
    Reopened
}
