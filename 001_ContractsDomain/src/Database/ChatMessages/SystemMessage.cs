/*
 * A system chat message whose constructor sets Type to SystemMessage; it holds text only.
 */
namespace Contracts.Domain.Database.ChatMessages;

public class SystemMessage : BaseMessage
{
	public SystemMessage()
	{
		Type = Enums.ChatMessageType.SystemMessage;
	}
	
	public string Content { get; set; }
}
