namespace Contracts.Domain.Enums;

/// <summary>
/// Per-kind process state for frontend, backend, or AI execution subsystems.
/// </summary>
public enum SubsystemState
{
    /// <summary>
    /// Idle is zero, so an unset subsystem reads as idle.
    /// </summary>
    Idle,
    Starting,
    Running,
    Error,
    Stopped
}
