/*
 * A user-sent chat message whose constructor sets Type to HumanMessage; Attachments starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace Contracts.Domain.Database.ChatMessages;

public class HumanMessage : BaseMessage
{
	public HumanMessage()
	{
		Type = Enums.ChatMessageType.HumanMessage;
	}
	
	public string Content { get; set; }
	public List<string> Attachments { get; set; } = new();
}
