namespace Contracts.Domain.Enums;

/// <summary>
/// Operations supported by the packageManager AI tool.
/// </summary>
public enum PackageManagerOperation
{
    /// <summary>
    /// Search is zero and is the default operation.
    /// </summary>
    Search,
    Add
}
