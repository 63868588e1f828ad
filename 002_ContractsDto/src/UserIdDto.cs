/*
 * Carries a user ID as a string rather than a Guid.
 */
namespace Contracts.Dto;

public class UserIdDto
{
    public string UserId { get; set; } = string.Empty;
}
