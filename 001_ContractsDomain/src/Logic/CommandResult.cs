/*
 * Result of running a command: an exit code plus optional output and error text.
 */
namespace Contracts.Domain.Logic;

public class CommandResult
{
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
}
