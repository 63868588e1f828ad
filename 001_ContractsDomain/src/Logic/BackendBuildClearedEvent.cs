/*
 * Run-output event with a read-only message that defaults to "Build fixed" when none is passed.
 */
namespace Contracts.Domain.Logic;

public class BackendBuildClearedEvent : RunProjectOutputEvent
{
    public string Message { get; }

    public BackendBuildClearedEvent(string message = "Build fixed")
    {
        Message = message;
    }
}
