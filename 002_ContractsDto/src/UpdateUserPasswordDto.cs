/*
 * Carries only the new password; no user ID is included.
 */
namespace Contracts.Dto;

public class UpdateUserPasswordDto
{
    public string NewPassword { get; set; } = string.Empty;
}
