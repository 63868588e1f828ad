/*
 * Sealed run-output event recording the process id passed to its constructor.
 */
namespace Contracts.Domain.Logic;

public sealed class BackendProcessStartedEvent : RunProjectOutputEvent
{
    public int ProcessId { get; set; }

    public BackendProcessStartedEvent(int processId)
    {
        ProcessId = processId;
    }
}
