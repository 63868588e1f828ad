namespace Contracts.Domain.Database;

/// <summary>
/// A role or organizational actor in the people section of the organization context.
/// </summary>
public class OrganizationPerson
{
}
