namespace Contracts.Dto.Tasks;

/// <summary>
/// A completed planning task in a page of tasks.
/// </summary>
public class PlanningTaskSummaryDto
{
}
