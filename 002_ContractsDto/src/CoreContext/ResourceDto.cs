namespace Contracts.Dto.CoreContext;

/// <summary>
/// A resource of the system context.
/// </summary>
public class ResourceDto
{
}
