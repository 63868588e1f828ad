/*
 * Whether a version is active or completed; Active is zero, the default.
 */
namespace Contracts.Domain.Enums;

public enum VersionCompletionState
{
    Active,
    Completed
}
