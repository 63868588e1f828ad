/*
 * One numbered version of a project: its branch, completion state and phase, an original and a new
 * VersionSystemContext, a checklist, and the ids of the threads that drive each stage, with stage
 * timestamps.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.Versioning;
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Database;

public class ProjectVersion : BaseEntity
{
    public Guid ProjectId { get; set; }
    public int VersionNumber { get; set; }
    public string Branch { get; set; } = string.Empty;
    public VersionCompletionState CompletionState { get; set; }
    public VersionCurrentPhase CurrentPhase { get; set; }

    // Current/new scoped version system context.
    public VersionSystemContext OriginalSystemContext { get; set; } = new();
    /// <summary>
    /// Both contexts and the checklist start as empty instances rather than null.
    /// </summary>
    public VersionSystemContext NewSystemContext { get; set; } = new();
    public List<VersionChecklistItem> Checklist { get; set; } = new();

    public Guid? RequirementsCoordinatorThreadId { get; set; }
    public Guid? RequirementsCoordinatorCompletedByThreadId { get; set; }
    public Guid? ImplementationPlanningThreadId { get; set; }
    public Guid? ReviewAndDocumentThreadId { get; set; }

    public DateTime? RequirementsCoordinatorCompletedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    /// <summary>
    /// Defaults to the UTC time the object is constructed, while CompletedAtUtc stays null until it
    /// is assigned.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
