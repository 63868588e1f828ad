/*
 * Request naming one project and the task IDs whose reports are to be acknowledged.
 */
namespace Contracts.Dto.Tasks;

public class AcknowledgeTaskPlanningCompletionReportsRequestDto
{
    public Guid ProjectId { get; set; }
    public List<Guid> TaskIds { get; set; } = new();
}
