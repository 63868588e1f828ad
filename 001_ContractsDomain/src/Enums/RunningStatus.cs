namespace Contracts.Domain.Enums;

/// <summary>
/// High-level cockpit status for the primary running subsystem in a run configuration.
/// Values are stable for persistence and integration surfaces.
/// </summary>
public enum RunningStatus
{
    /// <summary>
    /// Off is zero, so an unset status reads as off. The summary says values are stable, so new
    /// members must be appended to keep stored numbers.
    /// </summary>
    Off,
    /// <summary>
    /// Members up to Running follow startup order; Errors, RunningWithErrors and Failed are
    /// separate error outcomes.
    /// </summary>
    Initializing, // IDE setting up
    Building, // build in progress or other pre-deployment IDE processing
    Ready, // zensavex delegated to Zensavex Code. IDE doesnt require anything else
    Starting, // cloud or local starting
    Running,
    Errors,
    /// <summary>One or more subsystems reported errors while the service still runs (hot-reload style).</summary>
    RunningWithErrors,
    /// <summary>Primary subsystem entered error and is not running.</summary>
    Failed
}
