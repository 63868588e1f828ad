/*
 * Record graph around one active task: linked workflows, a task lookup by id, and dependents with
 * their depth, all starting as empty collections.
 */
using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SystemContext;

namespace Contracts.Domain.Logic.SystemContextChangeTracking;

public record SystemContextRelevantTaskGraph(Guid ActiveTaskId)
{
    public Guid ActiveTaskId { get; init; } = ActiveTaskId;
    public List<LinkedWorkflowGraph> LinkedWorkflows { get; init; } = new();
    public Dictionary<Guid, PlanningTaskBase> TasksById { get; init; } = new();
    public List<DependentTaskGraph> DependentsWithDepth { get; init; } = new();
}

/// <summary>
/// Positional record for each linked workflow: its id, name and proposed name, plus its task ids
/// and completed task ids.
/// </summary>
public record LinkedWorkflowGraph(Guid WorkflowId, string Name, string ProposedName,
    List<Guid> TaskIds, List<Guid> CompletedTaskIds);
