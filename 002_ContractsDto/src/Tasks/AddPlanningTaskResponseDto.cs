/*
 * Result of adding a planning task: a success flag, an optional message and the new task ID.
 */
namespace Contracts.Dto.Tasks;

public class AddPlanningTaskResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Guid TaskId { get; set; }
}
