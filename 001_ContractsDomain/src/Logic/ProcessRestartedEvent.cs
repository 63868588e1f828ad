/*
 * Run-output event with an optional reason that is null when omitted.
 */
namespace Contracts.Domain.Logic;

public class ProcessRestartedEvent : RunProjectOutputEvent
{
    public string Reason { get; set; }

    public ProcessRestartedEvent(string reason = null)
    {
        Reason = reason;
    }
}
