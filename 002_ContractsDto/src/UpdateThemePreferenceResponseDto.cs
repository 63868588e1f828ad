/*
 * Result of a theme update: a success flag, and a message that defaults to empty rather than null.
 */
namespace Contracts.Dto;

public class UpdateThemePreferenceResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
