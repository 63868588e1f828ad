using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

/// <summary>
/// Result of an agent's execution, encapsulating the outcome and any relevant data.
/// </summary>
public class AgentResult
{
    /// <summary>
    /// Every field is optional; callers tell success, tool call, error and cancellation apart by
    /// which ones are set.
    /// </summary>
    public AIMessage? AiMessage { get; set; }
    public ToolCallMessage? ToolCall { get; set; }
    public string? Error { get; set; }
    public ChatErrorType? ErrorType { get; set; }
    public bool WasCancelled { get; set; }
    public string? ResponseId { get; set; }
}
