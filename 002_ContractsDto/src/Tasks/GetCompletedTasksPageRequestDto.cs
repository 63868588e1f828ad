namespace Contracts.Dto.Tasks;

/// <summary>
/// Request DTO for getting paginated completed tasks
/// </summary>
public class GetCompletedTasksPageRequestDto
{
    public Guid ProjectId { get; set; }
    public int Skip { get; set; }
    /// <summary>
    /// Take has no default here, so an omitted value sends zero, unlike the tool call's 50.
    /// </summary>
    public int Take { get; set; }
}
