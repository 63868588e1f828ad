/*
 * Carries only the new display name, which defaults to an empty string.
 */
namespace Contracts.Dto;

public class UpdateUserNameDto
{
    public string NewName { get; set; } = string.Empty;
}
