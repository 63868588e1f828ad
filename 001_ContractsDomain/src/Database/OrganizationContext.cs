using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

/// <summary>
/// Workspace-scoped organizational context used to ground AI operations in the
/// customer's company, processes, people, and systems.
/// </summary>
public class OrganizationContext : BaseEntity
{
    /// <summary>Workspace that owns this organizational context record.</summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>Optional thread that was active when this record was created or updated.</summary>
    public Guid? ThreadId { get; set; }

    /// <summary>UTC creation timestamp set by the accessor when the record is first inserted.</summary>
    public DateTime? CreatedDateUtc { get; set; }

    /// <summary>UTC timestamp updated by the accessor every time the record is saved.</summary>
    public DateTime? UpdatedDateUtc { get; set; }

    /// <summary>User that last updated this record.</summary>
    public Guid? LastUpdatedByUserId { get; set; }

    /// <summary>
    /// Indicates whether the dedicated organization build session has satisfied
    /// the minimum baseline for organization, process, role, and system context.
    /// </summary>
    public bool IsBuildingSessionComplete { get; set; }

    /// <summary>
    /// UTC timestamp recorded when the building session was marked complete.
    /// Null while the session is still open or has never been completed.
    /// </summary>
    public DateTime? BuildingSessionCompletedDateUtc { get; set; }

    /// <summary>
    /// Closing Markdown summary produced by the agent when the building session
    /// completed the organization context baseline.
    /// </summary>
    public string BuildingSessionClosingSummaryMarkdown { get; set; } = string.Empty;

    /// <summary>
    /// Suggested next Markdown step produced by the agent when the building
    /// session completed the organization context baseline.
    /// </summary>
    public string BuildingSessionSuggestedNextStepMarkdown { get; set; } = string.Empty;

    /// <summary>Company-level overview context for the customer organization.</summary>
    public OrganizationAbout About { get; set; } = new();

    /// <summary>
    /// High-level narrative and process map capturing how the organization gets work
    /// before it is executed.
    /// </summary>
    public OrganizationNarrativeProcessSection GetWork { get; set; } = new();

    /// <summary>
    /// High-level narrative and process map capturing how the organization performs
    /// the work once acquired.
    /// </summary>
    public OrganizationNarrativeProcessSection DoWork { get; set; } = new();

    /// <summary>
    /// High-level narrative and process map capturing how the organization invoices,
    /// receives payment, and makes payments once the work is complete.
    /// </summary>
    public OrganizationNarrativeProcessSection GetPaid { get; set; } = new();

    /// <summary>
    /// Roles participating in the organization's operating processes.
    /// </summary>
    public OrganizationPeopleSection PeopleAndRoles { get; set; } = new();

    /// <summary>
    /// Core business concepts the organization works with.
    /// </summary>
    public List<OrganizationBusinessConcept> BusinessConcepts { get; set; } = [];

    /// <summary>
    /// External systems the organization relies on for fulfilment, finance, records,
    /// lead tracking, content, or similar business functions.
    /// </summary>
    public List<OrganizationSystem> Systems { get; set; } = [];

    /// <summary>
    /// Operational checklist the organization-context build session works through.
    /// Items whose evidence is missing or stale should be researched before being
    /// asked about with the customer.
    /// </summary>
    public List<OrganizationContextInterviewChecklistItem> InterviewChecklist { get; set; } = [];
}

/// <summary>
/// Company-level overview details for the organization.
/// </summary>
public class OrganizationAbout
{
    /// <summary>Markdown describing what the company does and how it sees itself.</summary>
    public string CompanyOverviewMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown describing the company's mission, vision, or equivalent direction.</summary>
    public string MissionAndVisionMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown describing locations, service areas, or market presence.</summary>
    public string LocationAndPresenceMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown describing company headcount, staffing model, or workforce size.</summary>
    public string EmployeeCountMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown describing products, services, offers, customers, or market positioning.</summary>
    public string OfferingsAndCustomersMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown describing the organization's basic brand, tone, and visual identity cues.</summary>
    public string BasicBrandMarkdown { get; set; } = string.Empty;
}

/// <summary>
/// Shared structure for the first three organization pillars:
/// how work is gotten, how work is done, and how the organization gets paid.
/// </summary>
public class OrganizationNarrativeProcessSection
{
    /// <summary>Markdown summary of the section before individual processes are described.</summary>
    public string SummaryMarkdown { get; set; } = string.Empty;

    /// <summary>Ordered collection of processes captured for this section.</summary>
    public List<OrganizationProcess> Processes { get; set; } = [];
}

/// <summary>
/// People and roles section of the organization context.
/// </summary>
public class OrganizationPeopleSection
{
    /// <summary>Markdown summary describing how responsibilities are distributed across the organization.</summary>
    public string SummaryMarkdown { get; set; } = string.Empty;

    /// <summary>Ordered collection of distinct roles or organizational actors.</summary>
    public List<OrganizationPerson> Roles { get; set; } = [];
}

/// <summary>
/// One or more native processes within a narrative process section.
/// </summary>
public class OrganizationProcess
{
    /// <summary>Stable cross-reference key unique within this workspace's processes (across all three narrative sections).</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Short process name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Markdown describing the purpose, outcome, or intent of the process.</summary>
    public string PurposeMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown summary of the process as a whole when the native map alone is not sufficient.</summary>
    public string SummaryMarkdown { get; set; } = string.Empty;

    /// <summary>Native process nodes in presentation order.</summary>
    public List<OrganizationProcessNode> Nodes { get; set; } = [];
}

/// <summary>
/// Base class for a native process node. Each node represents a stop on the
/// process path with a defined role to play, branching and ending if required.
/// </summary>
public class OrganizationProcessNode
{
    /// <summary>Discriminator describing the node's role on the process path.</summary>
    public OrganizationProcessNodeType Type { get; set; }

    /// <summary>Stable key unique within the process; next-node keys refer to it.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Short title displayed for the node within the process map.</summary>
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// Start node for a native process — defines the trigger and hands off to the
/// next node on the path.
/// </summary>
public class OrganizationProcessStartNode : OrganizationProcessNode
{
    /// <summary>Markdown with structured detail on how the process initiates.</summary>
    public string DetailsMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown describing the event, request, or condition that begins the process.</summary>
    public string TriggerMarkdown { get; set; } = string.Empty;

    /// <summary>Process node key the start node hands off to.</summary>
    public string NextNodeKey { get; set; } = string.Empty;

    /// <summary>
    /// Each node subtype sets its own Type, so the discriminator matches the concrete class without
    /// the caller assigning it.
    /// </summary>
    public OrganizationProcessStartNode()
        => Type = OrganizationProcessNodeType.Start;
}

/// <summary>
/// Action node — a single step performed by one or more people, then hands
/// off to the next node.
/// </summary>
public class OrganizationProcessActionNode : OrganizationProcessNode
{
    /// <summary>Markdown with structured detail on the step.</summary>
    public string DetailsMarkdown { get; set; } = string.Empty;

    /// <summary>People keys performing this step. Multiple entries collapse to a single column.</summary>
    public List<string> PersonKeys { get; set; } = [];

    /// <summary>Process node key the action hands off to.</summary>
    public string NextNodeKey { get; set; } = string.Empty;

    /// <summary>
    /// Type is fixed to Action here; any later reassignment would make it disagree with the class.
    /// </summary>
    public OrganizationProcessActionNode()
        => Type = OrganizationProcessNodeType.Action;
}

/// <summary>
/// Decision node — a question with one or more branches, including the option
/// to hand off back to itself for iteration.
/// </summary>
public class OrganizationProcessDecisionNode : OrganizationProcessNode
{
    /// <summary>People keys making this decision. Multiple entries collapse to a single column.</summary>
    public List<string> PersonKeys { get; set; } = [];

    /// <summary>Markdown describing the question the decision answers.</summary>
    public string Question { get; set; } = string.Empty;

    /// <summary>Decision branches, one per answer.</summary>
    public List<OrganizationDecisionBranch> Branches { get; set; } = [];

    /// <summary>
    /// Self-loops are allowed through a branch's NextNodeKey, so code that walks the graph must not
    /// assume it has no cycles.
    /// </summary>
    public OrganizationProcessDecisionNode()
        => Type = OrganizationProcessNodeType.Decision;
}

/// <summary>
/// End node — marks the terminal stop of a process path with its outcome.
/// </summary>
public class OrganizationProcessEndNode : OrganizationProcessNode
{
    /// <summary>Markdown with structured detail on how the process concludes.</summary>
    public string DetailsMarkdown { get; set; } = string.Empty;

    /// <summary>Markdown describing the result, artifact, or state change recorded when the process ends.</summary>
    public string OutcomeMarkdown { get; set; } = string.Empty;

    /// <summary>
    /// An end node has no NextNodeKey, which makes it terminal.
    /// </summary>
    public OrganizationProcessEndNode()
        => Type = OrganizationProcessNodeType.End;
}

/// <summary>
/// A branch leaving a decision node.
/// </summary>
public class OrganizationDecisionBranch
{
    /// <summary>Short label displayed on the branch connector.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Process node key this branch hands off to. Can equal the decision node's own key to iterate.</summary>
    public string NextNodeKey { get; set; } = string.Empty;
}

/// <summary>
/// One row of the organization context build session's operational interview
/// checklist. The agent should only re-ask questions whose checklist evidence is
/// missing or older than <c>LastVerifiedAtUtc</c> by at least the six-month threshold.
/// </summary>
public class OrganizationContextInterviewChecklistItem
{
    /// <summary>
    /// Stable machine key such as <c>companyNames</c>, <c>processes</c>, or <c>systems</c>.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Short customer-facing label shown in the interview checklist.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable summary of what was learned, or a clear note that the
    /// area is still unknown or blocked.
    /// </summary>
    public string EvidenceSummary { get; set; } = string.Empty;

    /// <summary>
    /// UTC timestamp of the most recent verification or research pass for this item.
    /// Null when the item has never been researched or confirmed.
    /// </summary>
    public DateTime? LastVerifiedAtUtc { get; set; }
}

/// <summary>
/// Structured business concept used in organization context. It records an
/// entity or rule, its lifecycle states, and links to relevant workflows and
/// systems without forcing that information into a flow chart.
/// </summary>
public class OrganizationBusinessConcept
{
    /// <summary>Stable cross-reference key unique within this workspace's business concepts.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Business concept name, such as Entity or Service.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Markdown definition of what this concept means to the organization.</summary>
    public string DefinitionMarkdown { get; set; } = string.Empty;

    /// <summary>Properties that describe the concept and where their values are sourced from.</summary>
    public List<OrganizationBusinessConceptProperty> Properties { get; set; } = [];

    /// <summary>Relationships this concept has with other core business concepts.</summary>
    public List<OrganizationBusinessConceptRelationship> Relationships { get; set; } = [];

    /// <summary>Lifecycle states this concept may occupy and how each state is reached.</summary>
    public List<OrganizationBusinessConceptLifecycleState> LifecycleStates { get; set; } = [];
}

/// <summary>
/// A typed attribute of a core business concept.
/// </summary>
public class OrganizationBusinessConceptProperty
{
    /// <summary>Property name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Markdown definition of the property.</summary>
    public string DescriptionMarkdown { get; set; } = string.Empty;

    /// <summary>Property data type, such as Boolean, Date, String, Integer, decimal, Geographical Area, Relationship, etc.</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// System name:property name identifying where this property lives.
    /// For example, Store:Orders for the Orders property of the Store system.
    /// </summary>
    public string SourceSystemProperty { get; set; } = string.Empty;
}

/// <summary>
/// Relationship between one business concept and another.
/// </summary>
public class OrganizationBusinessConceptRelationship
{
    /// <summary>Key of the related core business concept.</summary>
    public string RelatedConceptKey { get; set; } = string.Empty;

    /// <summary>Markdown explaining the relationship between the two concepts.</summary>
    public string DescriptionMarkdown { get; set; } = string.Empty;
}

/// <summary>
/// Workspace-scoped owner-software definition fact base for an AI build-session
/// packet. This binds release context to the business workflows, user access
/// boundaries, and shared definitions that explain what is to be built.
/// </summary>
public class OwnerSoftwareDefinition : BaseEntity
{
    /// <summary>Workspace that owns this owner-software definition record.</summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>Optional thread that was active when this record was created or updated.</summary>
    public Guid? ThreadId { get; set; }

    /// <summary>UTC creation timestamp set by the accessor when the record is first inserted.</summary>
    public DateTime? CreatedDateUtc { get; set; }

    /// <summary>UTC timestamp updated by the accessor every time the record is saved.</summary>
    public DateTime? UpdatedDateUtc { get; set; }

    /// <summary>User that last updated this record.</summary>
    public Guid? LastUpdatedByUserId { get; set; }

    /// <summary>
    /// Indicates whether the dedicated owner-software build session has completed
    /// a usable definition for the workspace's current software effort.
    /// </summary>
    public bool IsDefinitionSessionComplete { get; set; }

    /// <summary>
    /// UTC timestamp recorded when the owner-software definition session was marked
    /// complete. Null while the session is still open or has never been completed.
    /// </summary>
    public DateTime? DefinitionSessionCompletedDateUtc { get; set; }

    /// <summary>
    /// Closing Markdown summary produced by the agent when the owner-software
    /// definition session completed.
    /// </summary>
    public string DefinitionSessionClosingSummaryMarkdown { get; set; } = string.Empty;

    /// <summary>
    /// Suggested next Markdown step produced by the agent when the owner-software
    /// definition session completed.
    /// </summary>
    public string DefinitionSessionSuggestedNextStepMarkdown { get; set; } = string.Empty;

    /// <summary>
    /// Overview markdown that summarises the full software product as the workspace
    /// owner has described it.
    /// </summary>
    public string OverviewMarkdown { get; set; } = string.Empty;

    /// <summary>
    /// Business workflows captured by the build session (for custom software this is
    /// what will be eventually built, for generic software this is what the software
    /// actually does).
    /// </summary>
    public List<OwnerSoftwareWorkflow> Workflows { get; set; } = [];

    /// <summary>
    /// Kinds of users (for example Customers or Administrators) who interact with
    /// and use the software.
    /// </summary>
    public List<OwnerSoftwareUserType> UserTypes { get; set; } = [];

    /// <summary>
    /// Domain-specific shared terms with concrete definitions and examples.
    /// </summary>
    public List<OwnerSoftwareDefinitionTerm> Definitions { get; set; } = [];
}

/// <summary>
/// Structured representation of one business workflow within the software definition.
/// </summary>
public class OwnerSoftwareWorkflow
{
    /// <summary>Stable cross-reference key unique within this workspace's owner-software definition.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Business-facing name for the workflow.</summary>
    public string WorkflowName { get; set; } = string.Empty;

    /// <summary>Short Markdown summary of the workflow.</summary>
    public string WorkflowSummary { get; set; } = string.Empty;

    /// <summary>Scenarios describing what a business analyst would say this software must do.</summary>
    public List<OwnerSoftwareWorkflowBusinessScenario> BusinessScenarios { get; set; } = [];
}

/// <summary>
/// One definition entry for a shared domain term.
/// </summary>
public class OwnerSoftwareDefinitionOfTerm
{
    /// <summary>Concrete written definition users would find helpful.</summary>
    public string Definition { get; set; } = string.Empty;
}

/// <summary>
/// Shared domain term captured for the build session.
/// </summary>
public class OwnerSoftwareDefinitionTerm
{
    /// <summary>Term name.</summary>
    public string Term { get; set; } = string.Empty;

    /// <summary>Structured definition entries for this term.</summary>
    public List<OwnerSoftwareDefinitionOfTerm> DefinitionsOfTerm { get; set; } = [];
}

/// <summary>
/// Structured representation of one user type within the software definition.
/// </summary>
public class OwnerSoftwareUserType
{
    /// <summary>Stable cross-reference key unique within this workspace's owner-software definition.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Business-facing user type name.</summary>
    public string UserTypeName { get; set; } = string.Empty;

    /// <summary>Short Markdown summary of the user type.</summary>
    public string UserTypeSummary { get; set; } = string.Empty;

    /// <summary>Structured screen definitions for this user type.</summary>
    public List<OwnerSoftwarePage> Pages { get; set; } = [];
}
