namespace Contracts.Dto.CoreContext;

/// <summary>
/// The design brief of the system context.
/// </summary>
public class DesignBriefDto
{
}
