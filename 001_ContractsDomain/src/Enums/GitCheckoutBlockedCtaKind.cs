namespace Contracts.Domain.Enums;

/// <summary>
/// StartTask is zero and is the default when no kind is set.
/// </summary>
public enum GitCheckoutBlockedCtaKind
{
    StartTask,
    ContinueReview
}
