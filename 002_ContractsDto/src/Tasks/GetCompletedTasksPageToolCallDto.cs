namespace Contracts.Dto.Tasks;

/// <summary>
/// Tool call DTO for getting paginated completed tasks without projectId
/// </summary>
public class GetCompletedTasksPageToolCallDto
{
    public int Skip { get; set; }
    /// <summary>
    /// Defaults to 50 when the caller leaves Take unset.
    /// </summary>
    public int Take { get; set; } = 50;
}
