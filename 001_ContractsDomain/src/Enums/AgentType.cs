/*
 * The kinds of agent; values are implicit, so inserting a member renumbers every member after it.
 */
namespace Contracts.Domain.Enums;

public enum AgentType
{
	SystemContextAgent,
	CodingAgent,
	TaskPlanningAgent,
	CodeReviewer,
	OrganizationContextAgent,
	OwnerSoftwareDefinitionAgent,
	OwnerSoftwareDefinitionReviewer,
	PlanningReviewAgent,
	VersionBriefAgent,
	VersionRequirementsCoordinatorAgent,
	VersionImplementationPlanningAgent,
	UICreator,
	VersionReviewAndDocumenter,
}
