/*
 * Workflow holding user stories, four lists of planning tasks by kind, a pending diff record and a
 * history of completed diffs. The lists start empty, and PendingDiff starts null. Members marked
 * Obsolete point callers to PendingDiff and CompletedDiffHistory, and any reference to them is
 * flagged as obsolete.
 */
using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class Workflow
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// ImplementedDetails starts as an empty string, not null.
    /// </summary>
    public string ImplementedDetails { get; set; } = string.Empty;
    public List<UserStory> UserStories { get; set; } = [];
    public List<DevelopmentTask> DevelopmentTasks { get; set; } = [];
    public List<BugFixTask> BugFixTasks { get; set; } = [];
    public List<UiTask> UiTasks { get; set; } = [];
    public List<RefactorTask> RefactorTasks { get; set; } = [];
    public WorkflowDiffRecord PendingDiff { get; set; }
    public List<WorkflowDiffRecord> CompletedDiffHistory { get; set; } = [];

    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public string NewName { get; set; }

    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public string NewDescription { get; set; }

    /// <summary>
    /// NewUserStories carries no Obsolete mark and has no initializer, so it is null until
    /// assigned.
    /// </summary>
    public List<UserStory> NewUserStories { get; set; }

    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public PendingChangeStatus PendingChange { get; set; }

    /// <summary>
    /// Derived from PendingChange, this is true for any status other than None.
    /// </summary>
    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public bool HasPendingChange => PendingChange != PendingChangeStatus.None;

    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public bool IsPlanned { get; set; }

    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public List<Guid> CompletionTaskIds { get; set; } = [];
}
