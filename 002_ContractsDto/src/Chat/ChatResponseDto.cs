/*
 * Result of one chat call: a success flag and error, an optional AI reply or tool call, the model,
 * reasoning effort and verbosity used, and token counts.
 */
using Contracts.Dto.Tasks;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Chat;

public class ChatResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public AIMessageDto? AIResponse { get; set; }
    public ToolCallMessageDto? ToolCall { get; set; }
    public string ModelUsed { get; set; } = string.Empty;
    public string ReasoningEffortUsed { get; set; } = string.Empty;
    public string VerbosityUsed { get; set; } = string.Empty;
    public bool IsOutOfTokens { get; set; }
    /// <summary>
    /// Token counts use long, so large totals do not overflow int.
    /// </summary>
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long ReasoningTokens { get; set; }
}
