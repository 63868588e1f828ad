/*
 * Deletes a version's workflow, matched by its name rather than by an ID.
 */
namespace Contracts.Dto.Versions;

public class DeleteVersionWorkflowByNameRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string WorkflowName { get; set; } = string.Empty;
}
