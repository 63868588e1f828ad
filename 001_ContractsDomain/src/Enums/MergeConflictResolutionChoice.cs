/*
 * Which side resolves a merge conflict: main, feature, both or custom.
 */
namespace Contracts.Domain.Enums;

public enum MergeConflictResolutionChoice
{
    Main,
    Feature,
    Both,
    Custom
}
