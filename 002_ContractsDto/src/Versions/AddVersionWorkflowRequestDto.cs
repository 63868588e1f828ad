/*
 * Adds a workflow with a name and description to a given version of a project.
 */
namespace Contracts.Dto.Versions;

public class AddVersionWorkflowRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
