namespace Contracts.Domain.Enums;

/// <summary>
/// Per-kind process state for frontend, backend, or AI execution subsystems.
/// </summary>
public enum SubsystemState
{
    /// <summary>
    /// Off is zero, so an unset subsystem reads as off.
    /// </summary>
    Off,
    Starting,
    Running,
    Error,
    Stopping
}
