namespace Contracts.Dto.Tasks;

/// <summary>
/// Response DTO for paginated completed tasks
/// </summary>
public class GetCompletedTasksPageResponseDto
{
    /// <summary>
    /// TotalCount is separate from Tasks.Count, which holds only the returned page.
    /// </summary>
    public int TotalCount { get; set; }
    public List<PlanningTaskSummaryDto> Tasks { get; set; } = new();
}
