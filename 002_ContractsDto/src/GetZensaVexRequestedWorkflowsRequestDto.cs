/*
 * The request carries a project id, and the response holds workflow ids, built either empty or
 * from a given list.
 */
namespace Contracts.Dto;

public class GetZensaVexRequestedWorkflowsRequestDto
{
    public Guid ProjectId { get; set; }
}

public class GetZensaVexRequestedWorkflowsResponseDto
{
    public List<Guid> WorkflowIds { get; set; } = [];

    public GetZensaVexRequestedWorkflowsResponseDto()
    {
    }

    /// <summary>
    /// Stores the given list itself, not a copy, so later changes to it show in the response.
    /// </summary>
    public GetZensaVexRequestedWorkflowsResponseDto(List<Guid> workflowIds)
    {
        WorkflowIds = workflowIds;
    }
}
