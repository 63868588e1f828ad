namespace Contracts.Dto;

/// <summary>
/// A lifecycle state of a business concept.
/// </summary>
public class OrganizationBusinessConceptLifecycleStateDto
{
}
