/*
 * Carries a project ID and a list of workflow IDs named WorkflowOrder.
 */
namespace Contracts.Dto;

public class UpdateWorkflowOrderRequestDto
{
    public Guid ProjectId { get; set; }
    public List<Guid> WorkflowOrder { get; set; } = new();
}
