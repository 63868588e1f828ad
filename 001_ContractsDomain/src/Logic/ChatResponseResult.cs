/*
 * Outcome of one chat response. It carries a possible AI message, tool-call request, error or
 * cancellation flag, along with the model, reasoning effort and verbosity used and the input,
 * output and reasoning token counts.
 */
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class ChatResponseResult
{
    public AIMessage? AiResponse { get; set; }
    public ToolCallMessage? ToolCallRequest { get; set; }
    public string? Error { get; set; }
    public ChatErrorType? ErrorType { get; set; }
    public bool WasCancelled { get; set; }
    public string ModelUsed { get; set; } = string.Empty;
    public string ReasoningEffortUsed { get; set; } = string.Empty;
    public string VerbosityUsed { get; set; } = string.Empty;
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long ReasoningTokens { get; set; }
    public string? ResponseId { get; set; }
}
