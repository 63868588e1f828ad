namespace Contracts.Dto;

/// <summary>
/// Tool call DTO for updating a workflow from the Requirements agent without projectId.
/// </summary>
public class UpdateWorkflowToolCallDto
{
    public Guid WorkflowId { get; set; }
    /// <summary>
    /// Name, description and summary are nullable, so a call can leave any of them unset.
    /// </summary>
    public string? NewWorkflowName { get; set; }
    public string? NewWorkflowDescription { get; set; }
    public string? ChangeSummary { get; set; }
}
