using Contracts.Domain.Enums;
using Contracts.Domain.Logic.Versioning;
using Contracts.Domain.Logic.SystemContext;
using System.Collections.Generic;

namespace Contracts.Domain.Database;

/// <summary>
/// Scoped current/new system context owned by a <see cref="ProjectVersion"/> aggregate.
/// This mirrors the shape of <see cref="SystemContext"/> while staying inline on the
/// version, without ids and audit timestamps.
/// </summary>
public class VersionSystemContext
{
    /// <summary>
    /// Every member has a non-null default, so a new context needs no null checks, unlike
    /// SystemContext.
    /// </summary>
    public string Overview { get; set; } = string.Empty;
    public string Design { get; set; } = string.Empty;
    public DesignBrief DesignBrief { get; set; } = new();
    /// <summary>
    /// Defaults to Both. SystemContext gets the enum's zero value instead, so the two types can
    /// start out different.
    /// </summary>
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; } = ProjectDevicePlatformPosture.Both;

    public List<Workflow> Workflows { get; set; } = new();
    public List<UserType> UserTypes { get; set; } = new();
    public List<TermDefinition> TermDefinitions { get; set; } = new();
    public List<DevelopmentTask> DevelopmentTasks { get; set; } = new();
    public List<RefactorTask> RefactorTasks { get; set; } = new();
    public List<BugFixTask> GeneralBugFixTasks { get; set; } = new();
    public List<UiTask> GeneralUiTasks { get; set; } = new();
    public List<Resource> Resources { get; set; } = new();
}
