/*
 * Describes a workflow with its current name and description, proposed new values, a
 * pending-change status and its completion tasks by id and by summary; a second type pairs the
 * current and new name and description for a diff.
 */
using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;
using Contracts.Dto.Tasks;

namespace Contracts.Dto.CoreContext;

public class WorkflowDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string? NewName { get; set; }
    public string? NewDescription { get; set; }
    public PendingChangeStatus PendingChange { get; set; }
    /// <summary>
    /// True for any status other than None; it is computed on each read, not stored.
    /// </summary>
    public bool HasPendingChange => PendingChange != PendingChangeStatus.None;
    public bool IsPlanned { get; set; }
    public string ImplementedDetails { get; set; } = string.Empty;
    public List<Guid> CompletionTaskIds { get; set; } = new();
    public List<TaskDependencySummaryDto> CompletionTasks { get; set; } = new();
    public string? ChangeSummary { get; set; }
}

public class WorkflowUpdateDiffDto
{
    public Guid Id { get; set; }
    public string CurrentName { get; set; }
    public string CurrentDescription { get; set; }
    public string? NewName { get; set; }
    public string? NewDescription { get; set; }
}
