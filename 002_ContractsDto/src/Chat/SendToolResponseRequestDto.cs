/*
 * Sends a tool's response for a tool call in a thread; ToolCallId has no default, so it is null
 * until set.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Chat;

public class SendToolResponseRequestDto
{
    public string ToolCallId { get; set; }
    public ToolType ToolName { get; set; }
    public string ThreadId { get; set; } = string.Empty;
    public string ToolResponse { get; set; } = string.Empty;
}
