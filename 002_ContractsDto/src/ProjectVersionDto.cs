namespace Contracts.Dto;

/// <summary>
/// Project version DTO for tracking DevTask completion milestones.
/// </summary>
public class ProjectVersionDto
{
    /// <summary>
    /// Parameterless constructor kept for JSON deserialization.
    /// </summary>
    public ProjectVersionDto() { }

    /// <summary>
    /// Sets the version directly, for example new ProjectVersionDto(3) for task seq 3.
    /// </summary>
    public ProjectVersionDto(int version)
    {
        Version = version;
    }

    /// <summary>
    /// The current project version - corresponds to DevTask seq numbers.
    /// </summary>
    public int Version { get; set; }
}
