/*
 * Two severity levels; Error is zero, so an unset value reads as an error.
 */
namespace Contracts.Domain.Enums;

public enum ErrorSeverity
{
    Error,
    Warning
}
