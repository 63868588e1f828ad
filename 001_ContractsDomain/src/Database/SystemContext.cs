using Contracts.Domain.Logic.Versioning;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.SystemContext;
using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

/// <summary>
/// Project-wide system context, the persisted counterpart of VersionSystemContext.
/// </summary>
public class SystemContext : BaseEntity
{
    public Guid ProjectId { get; set; }

    /// <summary>
    /// The application design document. Its sections are specified via <see cref="DesignBrief"/>.
    /// </summary>
    public string Design { get; set; }

    /// <summary>
    /// Reference to the thread that interacted with the human user while defining the Design Brief.
    /// </summary>
    public Guid? DesignBriefThreadId { get; set; }

    public bool IsDesignBriefComplete { get; set; }

    public List<TermDefinition> TermDefinitions { get; set; }
    public List<UserType> UserTypes { get; set; }
    public List<Workflow> Workflows { get; set; }
    public List<Resource> Resources { get; set; }
    /// <summary>
    /// Not initialized, so it holds the enum's zero value.
    /// </summary>
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
    public string Overview { get; set; }
    public DesignBrief DesignBrief { get; set; } = new();

    /// <summary>
    /// The task lists here get field initializers; of them, the constructors below set only RefactorTasks again.
    /// </summary>
    public List<DevelopmentTask> DevelopmentTasks { get; set; } = new List<DevelopmentTask>();
    public List<RefactorTask> RefactorTasks { get; set; } = new List<RefactorTask>();
    public List<BugFixTask> GeneralBugFixTasks { get; set; } = new List<BugFixTask>();
    public List<UiTask> GeneralUiTasks { get; set; } = new List<UiTask>();

    public DateTime? CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }

    /// <summary>
    /// Overview is not set here, so it stays null, while Design becomes an empty string.
    /// </summary>
    public SystemContext()
    {
        TermDefinitions = new List<TermDefinition>();
        UserTypes = new List<UserType>();
        Workflows = new List<Workflow>();
        Resources = new List<Resource>();
        RefactorTasks = new List<RefactorTask>();
        Design = string.Empty;
    }

    /// <summary>
    /// Overview defaults to an empty string here, unlike the parameterless constructor.
    /// </summary>
    public SystemContext(Guid projectId, string overview = "")
    {
        ProjectId = projectId;
        TermDefinitions = new List<TermDefinition>();
        UserTypes = new List<UserType>();
        Workflows = new List<Workflow>();
        Resources = new List<Resource>();
        Overview = overview;
        Design = string.Empty;
        RefactorTasks = new List<RefactorTask>();
    }
}
