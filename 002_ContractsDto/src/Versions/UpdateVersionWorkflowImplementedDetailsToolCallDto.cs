namespace Contracts.Dto.Versions;

/// <summary>
/// Tool call DTO for updating workflow implemented details during implementation planning.
/// Coordinator provides workflow name instead of workflow ID.
/// </summary>
public class UpdateVersionWorkflowImplementedDetailsToolCallDto
{
    /// <summary>
    /// Same fields as the request form, without the project and version ids.
    /// </summary>
    public string WorkflowName { get; set; } = string.Empty;
    public string ImplementedDetails { get; set; } = string.Empty;
}
