/*
 * Identifies the parent thread and the tool call in it that starts a handoff.
 */
namespace Contracts.Dto.Chat.Runner;

public class StartSubAgentHandoffRequestDto
{
    public string ParentThreadId { get; set; } = string.Empty;
    public string ParentToolCallId { get; set; } = string.Empty;
}
