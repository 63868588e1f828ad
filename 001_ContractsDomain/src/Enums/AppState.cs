namespace Contracts.Domain.Enums;

/// <summary>Per-app runtime state values.</summary>
public enum AppState
{
    /// <summary>
    /// Off is the zero value and so the default.
    /// </summary>
    Off,
    Starting,
    Running,
    Degraded,
    Error,
    Stopping
}
