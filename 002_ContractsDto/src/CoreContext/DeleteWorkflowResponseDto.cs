/*
 * Reports a workflow deletion outcome, with an optional message and an optional system context.
 */
namespace Contracts.Dto.CoreContext;

public class DeleteWorkflowResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public SystemContextDto? SystemContext { get; set; }
}
