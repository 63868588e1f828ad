namespace Contracts.Dto.Tasks;

public class MarkTaskInProgressRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string BranchName { get; set; } = string.Empty;
}
