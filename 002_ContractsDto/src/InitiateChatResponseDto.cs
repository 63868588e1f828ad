/*
 * Reports a started chat's thread id, success flag, optional message and an out-of-tokens flag.
 */
namespace Contracts.Dto;

public class InitiateChatResponseDto
{
    public string? ThreadId { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public bool IsOutOfTokens { get; set; }
}
