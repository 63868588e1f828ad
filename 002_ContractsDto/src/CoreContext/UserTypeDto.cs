namespace Contracts.Dto.CoreContext;

/// <summary>
/// A user type of the system context.
/// </summary>
public class UserTypeDto
{
}
