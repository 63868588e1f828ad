namespace Contracts.Dto.CoreContext;

/// <summary>
/// A task a workflow task depends on.
/// </summary>
public class TaskDependencySummaryDto
{
}
