/*
 * Marks a version workflow as planned or not planned; the list of completion task IDs is optional
 * and may be null.
 */
namespace Contracts.Dto.Versions;

public class SetVersionWorkflowPlannedRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid WorkflowId { get; set; }
    public bool IsPlanned { get; set; }
    public List<Guid>? CompletionTaskIds { get; set; }
}
