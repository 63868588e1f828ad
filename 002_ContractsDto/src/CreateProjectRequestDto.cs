/*
 * The request for recording a project in the cloud and the response that answers it.
 */
namespace Contracts.Dto;

/// <summary>
/// Asks the cloud to record a project whose repository already exists.
/// </summary>
public class CreateProjectRequestDto
{
    public Guid WorkspaceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string UserFriendlyName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string RepoName { get; set; } = string.Empty;
    /// <summary>
    /// Owner account of the repository on the git host; together with RepoName it locates the
    /// repository.
    /// </summary>
    public string GiteaRepoOwner { get; set; } = string.Empty;
    public bool IsDesktopElectronProject { get; set; }
    public bool UseVersionFlow { get; set; }
}

public class CreateProjectResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Both Message and ErrorMessage exist on the response; Project stays null unless set.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public ProjectDto? Project { get; set; }
}
