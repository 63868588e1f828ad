/*
 * The request pairs a project id with workflow ids, and the response holds workflow DTOs; both
 * lists start empty.
 */
using Contracts.Dto.CoreContext;

namespace Contracts.Dto;

public class GetWorkflowDetailsRequestDto
{
    public Guid ProjectId { get; set; }
    public List<Guid> WorkflowIds { get; set; } = [];
}

public class GetWorkflowDetailsResponseDto()
{
    public List<WorkflowDto> Workflows { get; set; } = [];
}
