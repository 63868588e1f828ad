/*
 * Reports a workflow edit outcome, with an optional message and an optional system context.
 */
namespace Contracts.Dto.CoreContext;

public class EditWorkflowResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public SystemContextDto? SystemContext { get; set; }
}
