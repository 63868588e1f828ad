namespace Contracts.Domain.Enums;

/// <summary>
/// Result kind for local Git operations so callers can distinguish conflicts
/// from plain failures while keeping staged/unstaged ownership with the view.
/// </summary>
public enum LocalGitOperationResultKind
{
    /// <summary>
    /// Success is zero, so an unset result reads as success.
    /// </summary>
    Success,
    Conflict,
    HandledFailure,
    UncommittedChangesPresent
}
