/*
 * Returns a thread id that defaults to empty, a success flag, an optional message and an
 * out-of-tokens flag.
 */
namespace Contracts.Dto.Chat.Runner;

public class CreateThreadResponseDto
{
    public bool Success { get; set; }
    public string ThreadId { get; set; } = string.Empty;
    public string? Message { get; set; }
    public bool IsOutOfTokens { get; set; }
}
