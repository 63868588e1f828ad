using System;
using Contracts.Domain.Enums;
using Contracts.Dto.Projects;

namespace Contracts.Dto;

/// <summary>
/// Optimized project DTO for the welcome page overview.
/// <para>See <see cref="Overview"/> for the active description snapshot and lazy AI appendix request behavior.</para>
/// </summary>
public class ProjectOverviewDto
{
    public string UserFriendlyName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public Guid WorkspaceId { get; set; }
    public bool UsesShadcnUi { get; set; }
    /// <summary>
    /// Count of workflows shown on the overview; zero when none exist.
    /// </summary>
    public int WorkflowCount { get; set; }
    public bool InitialPlanningComplete { get; set; }
    /// <summary>
    /// Null when no initial-planning thread exists.
    /// </summary>
    public Guid? InitialPlanningThreadId { get; set; }
    /// <summary>True when this project uses the VersionFlow path.</summary>
    public bool UseVersionFlow { get; set; }
    /// <summary>Validated build path for VersionFlow projects.</summary>
    public VersionFlowBuildPath VersionFlowBuildPath { get; set; }
    /// <summary>Flavor (stack) selection for this project.</summary>
    public ProjectFlavorDto Flavor { get; set; } = new();
    /// <summary>
    /// Returns the active description snapshot - user-authored intent, plus an appended
    /// "## What We've Built" section when one has been generated. Generation is lazy: the
    /// section appears the next time a project is loaded for Overview use after completed
    /// development tasks exist, and becomes stale automatically when the latest
    /// description-contributing completed task changes. The append is persisted server-side
    /// so subsequent reads are cheap.
    /// </summary>
    public string Overview { get; set; } = string.Empty;
}
