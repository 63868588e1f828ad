/*
 * Response reporting success, whether a message was appended, and optional error text.
 */
namespace Contracts.Dto.Chat;

public class RefreshCodingAgentContextOnResumeResponseDto
{
    public bool Success { get; set; }
    public bool DidAppendMessage { get; set; }
    public string? ErrorMessage { get; set; }
}
