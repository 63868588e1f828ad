/*
 * Thread states; Idle is zero, the default for a new value.
 */
namespace Contracts.Domain.Enums;

public enum ThreadStatus
{
	Idle,
	Running,
	WaitingOnClient,
	Error
}
