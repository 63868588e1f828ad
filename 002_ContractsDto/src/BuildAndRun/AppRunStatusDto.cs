/*
 * Status snapshot of a local app run together with the suggested next step. Backend and Frontend
 * start as empty summaries and every list starts empty, so none is null unless reassigned;
 * NextStep and both URLs stay null until set.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.BuildAndRun;

/// <summary>
/// Snapshot of a local run: both subsystems, their problems and log tails, and the suggested next
/// step.
/// </summary>
public class AppRunStatusDto
{
    public AppOverallState Overall { get; set; }
    public bool IsOn { get; set; }
    public DateTime TimestampUtc { get; set; }
    public SubsystemSummaryDto Backend { get; set; } = new();
    public SubsystemSummaryDto Frontend { get; set; } = new();
    public string? BackendUrl { get; set; }
    public string? FrontendUrl { get; set; }
    public int BackendPort { get; set; }
    public List<ProblemDto> Problems { get; set; } = new();
    public List<string> BackendLogTail { get; set; } = new();
    public List<string> FrontendLogTail { get; set; } = new();
    public List<string> Checklist { get; set; } = new();
    public NextStepDto? NextStep { get; set; }
    public bool RequiresDevCertificateTrustWarning { get; set; }
}

public class NextStepDto
{
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Arguments for Action, as name and value pairs; the dictionary starts empty.
    /// </summary>
    public Dictionary<string, string> Args { get; set; } = new();
}
