namespace Contracts.Domain.Enums;

/// <summary>
/// ResumeTask is zero and is the default when no kind is set.
/// </summary>
public enum GitCheckoutBlockedCtaKind
{
    ResumeTask,
    ContinueReview
}
