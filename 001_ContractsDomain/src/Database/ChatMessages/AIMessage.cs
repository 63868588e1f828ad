/*
 * A model-produced chat message whose constructor sets Type to AIMessage; it carries text,
 * attachments, and the provider's response, message and reasoning data.
 */
using System.Collections.Generic;

namespace Contracts.Domain.Database.ChatMessages;

public class AIMessage : BaseMessage
{
	public AIMessage()
	{
		Type = Enums.ChatMessageType.AIMessage;
	}
	
	public string Content { get; set; }
    public string ProviderResponseId { get; set; }
    public ProviderReasoningArtifacts ProviderReasoning { get; set; }
    public string ProviderMessageItemJson { get; set; }
    public string ProviderReasoningItemJson { get; set; }
	public List<string> Attachments { get; set; } = new();
}
