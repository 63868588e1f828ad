namespace Contracts.Dto;

/// <summary>
/// A property of a business concept.
/// </summary>
public class OrganizationBusinessConceptPropertyDto
{
}
