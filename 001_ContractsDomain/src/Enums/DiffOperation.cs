/*
 * Marks a diff entry as context, added or removed; Context is zero.
 */
namespace Contracts.Domain.Enums;

public enum DiffOperation
{
    Context,
    Added,
    Removed
}
