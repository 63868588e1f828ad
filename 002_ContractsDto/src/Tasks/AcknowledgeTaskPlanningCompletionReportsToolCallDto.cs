namespace Contracts.Dto.Tasks;

/// <summary>
/// Tool call DTO for acknowledging Task Planning completion reports from the Task Implementation agent.
/// </summary>
public class AcknowledgeTaskPlanningCompletionReportsToolCallDto
{
    /// <summary>
    /// Same ids as the request form, without the project id.
    /// </summary>
    public List<Guid> TaskIds { get; set; } = new();
}
