/*
 * One proposed workflow change: its kind as a PendingChangeStatus, a planned flag, a summary, the
 * proposed name and description, linked task ids, and a promotion time that stays null until set.
 */
using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class WorkflowDiffRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public PendingChangeStatus DiffType { get; set; }
    public bool IsPlanned { get; set; }
    public string ChangeSummary { get; set; }
    public string ProposedName { get; set; }
    public string ProposedDescription { get; set; }
    public List<Guid> TaskIds { get; set; } = [];
    public DateTime? PromotedAtUtc { get; set; }
}
