using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public abstract class PlanningTaskBase
{
    /// <summary>
    /// Each subclass reports its own fixed task type.
    /// </summary>
    public abstract TaskType TaskType { get; }
    /// <summary>
    /// A fresh id is created for every new instance; deserialisation replaces it with the stored
    /// one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// A descriptive name of the task.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// An explanation of how this task should be implemented by a senior developer.
    /// </summary>
    public string DevelopmentNarrative { get; set; } = string.Empty;

    /// <summary>
    /// Ordered checklist items that represent the
    /// step‑by‑step implementation plan of this task.
    /// </summary>
    public List<TaskChecklistItem> Checklist { get; set; } = [];

    /// <summary>
    /// Holds the ids of other tasks this one depends on.
    /// </summary>
    public List<Guid> DependsOnTaskIds { get; set; } = [];
    public List<string> AcceptanceCriteria { get; set; } = [];
    public List<Guid> ImplementationChatThreadIds { get; set; } = [];

    /// <summary>
    /// Empty lists and strings by default, meaning no commit, branch or pull request yet.
    /// </summary>
    public List<string> CommitIds { get; set; } = [];
    public string BranchName { get; set; } = string.Empty;
    public string PullRequestUrl { get; set; } = string.Empty;
    public List<ConfigDiff> ConfigDiffs { get; set; } = [];
    /// <summary>
    /// Starts at the enum's default value when nothing is set.
    /// </summary>
    public Enums.TaskStatus Status { get; set; }
    
    /// <summary>
    /// Natural-language instructions from TaskPlanningChat that describe how
    /// a manual QA tester should verify that this task was implemented correctly.
    /// </summary>
    public string? TestingInstructions { get; set; }

    /// <summary>
    /// The user currently assigned to work this task, if any. Validated against
    /// project membership at write time.
    /// </summary>
    public Guid? AssignedUserId { get; set; }

    /// <summary>
    /// Comments attached to this task. Agent and human posts both appear here.
    /// </summary>
    public List<TaskReviewComment> ReviewComments { get; set; } = new();

    /// <summary>
    /// Set when the implementer finishes and submits a completion report. Task
    /// planning picks the task up from there to review the change, close it,
    /// or bring it back with review comments.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }

    /// <summary>
    /// Markdown body describing what was done, how it lines up with the
    /// acceptance criteria, and anything the reviewer should know. Should cite
    /// the specific file paths changed.
    /// </summary>
    public string? CompletionReportMarkdown { get; set; }

    /// <summary>
    /// Set by the task planning workflow once it's looked at a given
    /// completion report (approved, requested side effects, or sent back with
    /// review comments). Distinct from <see cref="CompletedAtUtc"/>.
    /// Cleared by
    /// <see cref="Contracts.Domain.Logic.IToolService.RequestCompletionReportRescanAsync"/>.
    /// </summary>
    public bool? CompletionReportSeenByTaskPlanning { get; set; }
}
