/*
 * Summarizes a subsystem's state, how many times it restarted, and an optional last event.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.BuildAndRun;

public sealed class SubsystemSummaryDto
{
    public SubsystemState State { get; set; }
    public int RestartCount { get; set; }
    public string? LastEvent { get; set; }
}
