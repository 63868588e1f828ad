namespace Contracts.Domain.Enums;

/// <summary>
/// Operation type for a Configs file entry in a unified diff view.
/// </summary>
public enum ConfigDiffOperation
{
    /// <summary>Config file added on the current branch relative to its parent.</summary>
    Add,

    /// <summary>Config file updated on the current branch relative to its parent.</summary>
    Update,

    /// <summary>Config file deleted on the current branch relative to its parent.</summary>
    Delete
}
