/*
 * A chat message that records one tool call: the constructor sets Type to ToolCall. It pairs the
 * Tool with an optional sub-agent handoff, plus the provider's response id, call item id, status,
 * raw argument JSON and reasoning.
 */
using Contracts.Domain.Logic;

namespace Contracts.Domain.Database.ChatMessages;

public class ToolCallMessage : BaseMessage
{
	public ToolCallMessage()
	{
		Type = Enums.ChatMessageType.ToolCall;
	}
	
	public Tool ToolCall { get; set; }
    public SubAgentHandoff SubAgentHandoff { get; set; }
    public string ProviderResponseId { get; set; }
    public string ProviderFunctionCallItemId { get; set; }
    public string ProviderFunctionCallStatus { get; set; }
    public string ProviderArgumentsJson { get; set; }
    public ProviderReasoningArtifacts ProviderReasoning { get; set; }
}
