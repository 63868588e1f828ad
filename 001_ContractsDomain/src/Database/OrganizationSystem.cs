namespace Contracts.Domain.Database;

/// <summary>
/// An external system the organization relies on.
/// </summary>
public class OrganizationSystem
{
}
