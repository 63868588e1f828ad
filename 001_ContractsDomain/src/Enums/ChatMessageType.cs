/*
 * Message kinds with explicit values from 0 to 4; each message class's constructor sets its own
 * kind.
 */
namespace Contracts.Domain.Enums;

public enum ChatMessageType
{
	HumanMessage = 0,
	AIMessage = 1,
	ToolCall = 2,
	SystemMessage = 3,
	ErrorMessage = 4
}
