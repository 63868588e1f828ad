/*
 * Result of a language preference update: a success flag and an optional message.
 */
namespace Contracts.Dto;

public class UpdateLanguagePreferenceResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
