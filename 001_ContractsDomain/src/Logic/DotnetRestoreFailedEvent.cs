/*
 * Run-output event carrying a single settable error text given at construction.
 */
namespace Contracts.Domain.Logic;

public class DotnetRestoreFailedEvent : RunProjectOutputEvent
{
    public string ErrorText { get; set; }

    public DotnetRestoreFailedEvent(string errorText)
    {
        ErrorText = errorText;
    }
}
