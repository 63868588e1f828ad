namespace Contracts.Dto;

public class TaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}
