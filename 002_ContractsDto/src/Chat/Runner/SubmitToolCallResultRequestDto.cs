/*
 * Delivers a tool's result for one tool call in a thread, with the tool identified by a ToolType
 * value.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Chat.Runner;

public class SubmitToolCallResultRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public string ToolCallId { get; set; } = string.Empty;
    public string ToolResult { get; set; } = string.Empty;
    public ToolType ToolName { get; set; }
    /// <summary>
    /// Defaults to true, so it stays true unless the sender sets it false.
    /// </summary>
    public bool Continue { get; set; } = true;
}
