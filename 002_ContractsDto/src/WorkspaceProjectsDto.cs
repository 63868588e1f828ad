/*
 * Lists the projects of one workspace, identified by WorkspaceId.
 */
namespace Contracts.Dto;

public class WorkspaceProjectsDto
{
    public Guid WorkspaceId { get; set; }
    public List<ProjectDto> Projects { get; set; } = new();
}
