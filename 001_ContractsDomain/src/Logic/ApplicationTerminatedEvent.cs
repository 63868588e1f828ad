/*
 * Run-output event carrying a process exit code and an optional reason, which is null when
 * omitted.
 */
namespace Contracts.Domain.Logic;

public class ApplicationTerminatedEvent : RunProjectOutputEvent
{
    public int ExitCode { get; set; }
    public string Reason { get; set; }

    public ApplicationTerminatedEvent(int exitCode, string reason = null)
    {
        ExitCode = exitCode;
        Reason = reason;
    }
}
