/*
 * Carries a project id and a list of workflow ids that starts empty.
 */
namespace Contracts.Dto;

public class HireZensaVexRequestDto
{
    public Guid ProjectId { get; set; }
    public List<Guid> WorkflowIds { get; set; } = [];
}
