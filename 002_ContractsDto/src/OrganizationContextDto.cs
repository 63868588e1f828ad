/*
 * Models a workspace's organization context as a tree of nested DTOs: an about section, three
 * narrative process sections, people and roles, business concepts, an interview checklist and
 * systems, plus building-session status. Every nested object and list is created when the object
 * is constructed, so a fresh instance can be walked without meeting nulls. The remaining classes
 * are envelopes for saving the whole context, linking a thread, returning update results, or
 * updating single sections by workspace id.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Thread, dates and last-updating user are nullable and stay null until set; the building-session
/// flag starts false and its markdown fields start empty.
/// </summary>
public class OrganizationContextDto
{
    public Guid WorkspaceId { get; set; }
    public Guid? ThreadId { get; set; }
    public DateTime? CreatedDateUtc { get; set; }
    public DateTime? UpdatedDateUtc { get; set; }
    public Guid? LastUpdatedByUserId { get; set; }

    public bool IsBuildingSessionComplete { get; set; }
    public string BuildingSessionClosingSummaryMarkdown { get; set; } = string.Empty;
    public string BuildingSessionSuggestedNextStepMarkdown { get; set; } = string.Empty;
    public DateTime? BuildingSessionCompletedDateUtc { get; set; }

    public OrganizationAboutDto About { get; set; } = new();
    /// <summary>
    /// GetWork, DoWork and GetPaid share one section type, each holding a summary plus its own
    /// process list.
    /// </summary>
    public OrganizationNarrativeProcessSectionDto GetWork { get; set; } = new();
    public OrganizationNarrativeProcessSectionDto DoWork { get; set; } = new();
    public OrganizationNarrativeProcessSectionDto GetPaid { get; set; } = new();
    public OrganizationPeopleSectionDto PeopleAndRoles { get; set; } = new();

    public List<OrganizationBusinessConceptDto> BusinessConcepts { get; set; } = [];
    public List<OrganizationContextInterviewChecklistItemDto> InterviewChecklist { get; set; } = [];
    public List<OrganizationSystemDto> Systems { get; set; } = [];
}

public class OrganizationAboutDto
{
    public string CompanyOverviewMarkdown { get; set; } = string.Empty;
    public string MissionAndVisionMarkdown { get; set; } = string.Empty;
    public string LocationAndPresenceMarkdown { get; set; } = string.Empty;
    public string EmployeeCountMarkdown { get; set; } = string.Empty;
    public string OfferingsAndCustomersMarkdown { get; set; } = string.Empty;
    public string BasicBrandMarkdown { get; set; } = string.Empty;
}

public class OrganizationNarrativeProcessSectionDto
{
    public string SummaryMarkdown { get; set; } = string.Empty;
    public List<OrganizationProcessDto> Processes { get; set; } = [];
}

public class OrganizationPeopleSectionDto
{
    public string SummaryMarkdown { get; set; } = string.Empty;
    public List<OrganizationPersonDto> Roles { get; set; } = [];
}

public class OrganizationBusinessConceptDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DefinitionMarkdown { get; set; } = string.Empty;
    public List<OrganizationBusinessConceptPropertyDto> Properties { get; set; } = [];
    public List<OrganizationBusinessConceptRelationshipDto> Relationships { get; set; } = [];
    public List<OrganizationBusinessConceptLifecycleStateDto> LifecycleStates { get; set; } = [];
}

public class OrganizationBusinessConceptRelationshipDto
{
    /// <summary>
    /// Points at another concept through its Key string rather than an object reference.
    /// </summary>
    public string RelatedConceptKey { get; set; } = string.Empty;
    public string DescriptionMarkdown { get; set; } = string.Empty;
}

public class OrganizationProcessDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string PurposeMarkdown { get; set; } = string.Empty;
    public List<OrganizationProcessNodeDto> Nodes { get; set; } = [];
    public string SummaryMarkdown { get; set; } = string.Empty;
}

/// <summary>
/// A single class holds fields for every node type given by Type, such as the next node key, the
/// question with its branches, and the outcome text; any field left unset keeps its empty default.
/// </summary>
public class OrganizationProcessNodeDto
{
    public OrganizationProcessNodeType Type { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DetailsMarkdown { get; set; } = string.Empty;
    public string TriggerMarkdown { get; set; } = string.Empty;
    /// <summary>
    /// Holds person keys as strings, not person objects.
    /// </summary>
    public List<string> PersonKeys { get; set; } = [];
    public string NextNodeKey { get; set; } = string.Empty;
    public string Question { get; set; } = string.Empty;
    public List<OrganizationDecisionBranchDto> Branches { get; set; } = [];
    public string OutcomeMarkdown { get; set; } = string.Empty;
}

public class OrganizationDecisionBranchDto
{
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Names the target node by its Key string.
    /// </summary>
    public string NextNodeKey { get; set; } = string.Empty;
}

/// <summary>
/// Returns the full context after an update together with the changed sections and keys, both lists
/// starting empty.
/// </summary>
public class OrganizationContextUpdateResultDto
{
    public OrganizationContextDto OrganizationContext { get; set; } = new();
    public List<OrganizationContextSectionType> ChangedSections { get; set; } = [];
    public List<string> ChangedKeys { get; set; } = [];
}

public class SaveOrganizationContextRequestDto
{
    public Guid WorkspaceId { get; set; }
    public OrganizationContextDto OrganizationContext { get; set; } = new();
}

public class SetOrganizationContextThreadRequestDto
{
    public Guid WorkspaceId { get; set; }
    public Guid ThreadId { get; set; }
}

/// <summary>
/// Each section update comes as a pair: an inner update DTO, and a manager request that wraps it
/// with the workspace id.
/// </summary>
public class UpdateOrganizationAboutRequestDto
{
    public OrganizationAboutDto About { get; set; } = new();
}

public class UpdateOrganizationAboutManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public UpdateOrganizationAboutRequestDto Update { get; set; } = new();
}

public class OrganizationNarrativeSectionUpdateDto
{
    /// <summary>
    /// Section names the target section by enum value, and SummaryMarkdown holds the text for it.
    /// </summary>
    public OrganizationContextSectionType Section { get; set; }
    public string SummaryMarkdown { get; set; } = string.Empty;
}

public class UpdateOrganizationNarrativeSectionsRequestDto
{
    public List<OrganizationNarrativeSectionUpdateDto> Sections { get; set; } = [];
}

public class UpdateOrganizationNarrativeSectionsManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public UpdateOrganizationNarrativeSectionsRequestDto Update { get; set; } = new();
}

/// <summary>
/// Carries adds-or-updates and removals by key in one request; both lists start empty, and the
/// summary text is empty by default.
/// </summary>
public class UpdateOrganizationRolesRequestDto
{
    public string SummaryMarkdown { get; set; } = string.Empty;
    public List<OrganizationPersonDto> Upsert { get; set; } = [];
    public List<string> RemoveKeys { get; set; } = [];
}

public class UpdateOrganizationRolesManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public UpdateOrganizationRolesRequestDto Update { get; set; } = new();
}

/// <summary>
/// Follows the same upsert-and-remove-by-key shape for business concepts, with both lists starting
/// empty.
/// </summary>
public class UpdateOrganizationBusinessConceptsRequestDto
{
    public List<OrganizationBusinessConceptDto> Upsert { get; set; } = [];
    public List<string> RemoveKeys { get; set; } = [];
}
