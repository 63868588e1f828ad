namespace Contracts.Dto;

public class UserWorkspacesDto
{
    /// <summary>
    /// Starts empty, so a user with no workspaces still gets a non-null list.
    /// </summary>
    public List<WorkspaceDto> Workspaces { get; set; } = [];
}

public class WorkspaceDto
{
    public Guid WorkspaceId { get; set; }
    public string WorkspaceName { get; set; } = string.Empty;
    public string GiteaOrgName { get; set; } = string.Empty;
    /// <summary>
    /// Whether the current user is an owner of this workspace.
    /// </summary>
    public bool IsUserOwner { get; set; }
}
