/*
 * Snapshot of one project version: its number, completion state, current phase, git branch and
 * timestamps. It also holds the thread ids for requirements coordination, implementation planning
 * and review, plus a checklist.
 */
using Contracts.Domain.Enums;
using Contracts.Dto.CoreContext;
using Contracts.Dto.Versions;

namespace Contracts.Dto.Projects;

public class VersionDto
{
    public Guid Id { get; set; }
    public int VersionNumber { get; set; }
    public VersionCompletionState CompletionState { get; set; }
    public VersionCurrentPhase CurrentPhase { get; set; }
    public string Branch { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedAtUtc, so it can stay unset.
    /// </summary>
    public DateTime? RequirementsCoordinatorCompletedAtUtc { get; set; }
    public string RequirementsCoordinatorThreadId { get; set; } = string.Empty;
    public string RequirementsCoordinatorCompletedByThreadId { get; set; } = string.Empty;
    public string ImplementationPlanningThreadId { get; set; } = string.Empty;
    public string ReviewAndDocumentThreadId { get; set; } = string.Empty;
    public DateTime? CompletedAtUtc { get; set; }
    /// <summary>
    /// Both the original and the new system contexts default to fresh, empty SystemContextDto
    /// instances, never null.
    /// </summary>
    public SystemContextDto OriginalSystemContext { get; set; } = new();
    public SystemContextDto NewSystemContext { get; set; } = new();
    public List<VersionChecklistItemDto> Checklist { get; set; } = [];
}
