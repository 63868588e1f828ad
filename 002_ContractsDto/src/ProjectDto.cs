using System;
using Contracts.Domain.Enums;
using Contracts.Dto.Projects;

namespace Contracts.Dto;

/// <summary>
/// Represents a project data transfer object with details about its identity and configuration.
/// </summary>
public class ProjectDto
{
    /// <summary>
    /// Gets or sets the workflow problem name of the project.
    /// </summary>
    public string UserFriendlyName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the user-facing plain-language project name of the project.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the description of the project.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    public Guid Id { get; set; }
    public Guid WorkspaceId { get; set; }
    public DateTime? UpdatedDateUtc { get; set; }
    /// <summary>
    /// Planning completion flags are read independently of each other.
    /// </summary>
    public bool InitialPlanningComplete { get; set; }
    public bool GenesisPlanningComplete { get; set; }
    public bool HasDeployment { get; set; }
    /// <summary>
    /// Open and in-progress task counts are kept as separate values.
    /// </summary>
    public int OpenTaskCount { get; set; }
    public int InProgressTaskCount { get; set; }
    
    /// <summary>
    /// Gets or sets the UI component system for the project.
    /// </summary>
    public bool UsesShadcnUi { get; set; }

    /// <summary>
    /// Gets or sets the project flavor (stack) selection.
    /// </summary>
    public ProjectFlavorDto Flavor { get; set; } = new();

    /// <summary>
    /// True if the project uses the VersionFlow path (no Gitea/Azure infrastructure).
    /// </summary>
    public bool UseVersionFlow { get; set; }

    /// <summary>
    /// Validated build path for VersionFlow projects (StandardVitePnpm or DotNetAspire).
    /// </summary>
    public VersionFlowBuildPath VersionFlowBuildPath { get; set; }
}
