/*
 * Bundles the data for one version's task planning view: device platform posture, overview and
 * design text, workflows, user types, term definitions and the project task view. Each list and
 * the task view start non-null.
 */
using Contracts.Domain.Enums;
using Contracts.Dto.CoreContext;
using Contracts.Dto.Tasks;

namespace Contracts.Dto.Versions;

public class VersionTaskPlanningViewDto
{
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
    public string Overview { get; set; } = string.Empty;
    public string Design { get; set; } = string.Empty;
    public List<WorkflowDto> Workflows { get; set; } = new();
    public List<UserTypeDto> UserTypes { get; set; } = new();
    public List<TermDefinitionDto> TermDefinitions { get; set; } = new();
    public ProjectTaskViewDto TaskView { get; set; } = new();
}
