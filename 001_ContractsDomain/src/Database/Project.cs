using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Database;

/// <summary>
/// Project aggregate; its environments and config values are stored inline on the project.
/// </summary>
public class Project : BaseEntity
{
    public DateTime? CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }
    public string UserFriendlyName { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The getter builds a new instance on every read, so this default is never shared between
    /// projects.
    /// </summary>
    public ProjectFlavor Flavor { get; set; } = ProjectFlavor.Web;
    public string Description { get; set; }

    // When true, the coding agent is prompted to use shadcn/ui for frontend UI components.
    public bool UsesShadcnUi { get; set; }

    public string GiteaRepoName { get; set; } = string.Empty;
    public string GiteaRepoOwner { get; set; } = string.Empty;
    public DeploymentProviderType? DeploymentProvider { get; set; }

    // Project-level configuration values.
    public List<ConfigValue> ConfigValues { get; set; } = new();
    /// <summary>
    /// Starts at zero for a new project.
    /// </summary>
    public int Version { get; set; } = 0;
    public bool InitialPlanningComplete { get; set; } = false;
    /// <summary>
    /// Null until an initial planning thread is linked.
    /// </summary>
    public Guid? InitialPlanningThreadId { get; set; }
    public Guid? TaskPlanningGenesisThreadId { get; set; }
    public bool GenesisPlanningComplete { get; set; } = false;
    public bool UseVersionFlow { get; set; }
    /// <summary>
    /// An enum left unset holds its zero value.
    /// </summary>
    public VersionFlowBuildPath VersionFlowBuildPath { get; set; }
    /// <summary>
    /// Null until development environment setup has completed.
    /// </summary>
    public DateTime? DevelopmentEnvironmentSetupCompletedAtUtc { get; set; }

    /// <summary>
    /// Name of the deployment environment that serves as the development environment
    /// (e.g. "Dev"). Empty until the development environment has been provisioned.
    /// </summary>
    public string DevelopmentEnvironmentName { get; set; } = string.Empty;

    // Per-project environment entries. Each entry holds the deployment state for one named
    // environment.
    public IList<ApplicationEnvironment> Environments { get; set; } = new List<ApplicationEnvironment>();

    // The Azure resource group name of the project.
    public string AzureResourceGroupName { get; set; } = string.Empty;

    /// <summary>
    /// Per-user pin of the task-planning thread for this project. Maps the user's id to the
    /// task-planning thread id that is currently authoritative for that user. Empty by default.
    /// </summary>
    public Dictionary<Guid, Guid> ActiveTaskPlanningThreadsByUserId { get; set; } = new();
}

/// <summary>
/// IsWeb and IsDesktopElectron are separate flags, so nothing stops both being true or both false.
/// </summary>
public class ProjectFlavor
{
    /// <summary>
    /// Each read returns a new object, so two Web values are never equal by reference.
    /// </summary>
    public static ProjectFlavor Web => new ProjectFlavor { IsWeb = true, IsDesktopElectron = false };
    public static ProjectFlavor Desktop => new ProjectFlavor { IsWeb = false, IsDesktopElectron = true };

    public bool IsDesktopElectron { get; set; }
    /// <summary>
    /// Defaults to true, so a plain new ProjectFlavor is Web.
    /// </summary>
    public bool IsWeb { get; set; } = true;
}
