/*
 * Links a Microsoft ID to a user; both IDs travel as strings, not Guids.
 */
namespace Contracts.Dto;

public class UpdateMicrosoftAccountInfoRequestDto
{
    public string UserId { get; set; } = string.Empty;
    public string MicrosoftId { get; set; } = string.Empty;
}
