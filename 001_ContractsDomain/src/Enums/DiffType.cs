/*
 * File-level change kinds, including rename; None is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum DiffType
{
    None,
    Added,
    Updated,
    Deleted,
    Renamed
}
