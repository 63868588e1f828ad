/*
 * Requests to create a repository under an owner for a user, and to delete one by name within a
 * workspace.
 */
namespace Contracts.Dto;

public class CreateRepoRequestDto
{
    public string Owner { get; set; } = string.Empty;
    public string RepoName { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public string Description { get; set; } = string.Empty;
}

public class DeleteRepoRequestDto
{
    public Guid WorkspaceId { get; set; }
    public string RepoName { get; set; } = string.Empty;
}
