namespace Contracts.Dto;

/// <summary>
/// An item of the organization-context interview checklist.
/// </summary>
public class OrganizationContextInterviewChecklistItemDto
{
}
