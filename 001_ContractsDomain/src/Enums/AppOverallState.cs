namespace Contracts.Domain.Enums;

/// <summary>Rollup state values derived from child app states.</summary>
public enum AppOverallState
{
    /// <summary>
    /// Off is the zero value and so the default.
    /// </summary>
    Off,
    Starting,
    Running,
    Partial,
    Error,
    Stopping
}
