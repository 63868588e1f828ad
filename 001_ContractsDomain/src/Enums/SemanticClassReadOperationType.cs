namespace Contracts.Domain.Enums;

/// <summary>
/// Supported semantic class-read operation modes for reference-document lookup.
/// </summary>
public enum SemanticClassReadOperationType
{
    /// <summary>Return only the class declaration preceded by a usage guide when available.</summary>
    GetOverview,

    /// <summary>Return the full class source with current-version metadata when available.</summary>
    GetMethods
}
