/*
 * Carries only the new email address; no user ID is included.
 */
namespace Contracts.Dto;

public class UpdateUserEmailDto
{
    public string NewEmail { get; set; } = string.Empty;
}
