namespace Contracts.Domain.Logic.SystemContextChangeTracking;

/// <summary>
/// A task that depends on the active task, with its depth in the dependency chain.
/// </summary>
public record DependentTaskGraph(Guid TaskId, int Depth);
