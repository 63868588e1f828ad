/*
 * Holds a project's system description: workflows, user types, term definitions, resources, device
 * platform posture, overview and design text, and the design brief with its thread and completion
 * flag. Every collection and string starts non-null, so readers can enumerate or concatenate
 * without null checks.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.CoreContext;

public class SystemContextDto
{
    public SystemContextDto()
    {
        Workflows = [];
        UserTypes = [];
        TermDefinitions = [];
        Resources = [];
        Overview = string.Empty;
        Design = string.Empty;
    }

    public List<WorkflowDto> Workflows { get; set; }
    public List<UserTypeDto> UserTypes { get; set; }
    public List<TermDefinitionDto> TermDefinitions { get; set; }
    public List<ResourceDto> Resources { get; set; }
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
    public string Overview { get; set; }
    public string Design { get; set; }
    /// <summary>
    /// Stored as a string, while SetDesignBriefThreadRequestDto sends this id as a Guid.
    /// </summary>
    public string DesignBriefThreadId { get; set; } = string.Empty;
    public bool IsDesignBriefComplete { get; set; }
    public DesignBriefDto DesignBrief { get; set; } = new();
}
