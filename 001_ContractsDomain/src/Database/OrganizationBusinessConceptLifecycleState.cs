namespace Contracts.Domain.Database;

/// <summary>
/// A lifecycle state a business concept may occupy.
/// </summary>
public class OrganizationBusinessConceptLifecycleState
{
}
