/*
 * An error chat message whose constructor sets Type to ErrorMessage; it holds text and an error
 * code.
 */
using Contracts.Domain.Enums;
using System;

namespace Contracts.Domain.Database.ChatMessages;

public class ErrorMessage : BaseMessage
{
	public ErrorMessage()
	{
		Type = Enums.ChatMessageType.ErrorMessage;
	}
	
	public string Content { get; set; }
	public string ErrorCode { get; set; }
}
