/*
 * Wraps the list of workflow id and name pairs. The list starts empty, so it is not null by
 * default.
 */
namespace Contracts.Dto.CoreContext;

public class GetWorkflowListResponseDto
{
    public List<WorkflowIdNameDto> Workflows { get; set; } = [];
}
