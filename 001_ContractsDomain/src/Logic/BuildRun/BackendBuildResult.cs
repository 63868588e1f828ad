/*
 * Backend build outcome set once at initialization: a success flag, diagnostics, and captured
 * stdout and stderr.
 */
namespace Contracts.Domain.Logic.BuildRun;
public class BackendBuildResult
{
    public bool Success { get; init; }
    public IReadOnlyList<BuildError> Diagnostics { get; init; } = Array.Empty<BuildError>();
    public string Stdout { get; init; } = string.Empty;
    public string Stderr { get; init; } = string.Empty;

    /// <summary>
    /// Success yields just "Success"; failure prints both streams under header lines, and the
    /// diagnostics are never included.
    /// </summary>
    public override string ToString()
    {
        return Success
            ? "Success"
            : $"Failed\n--- stdout ---\n{Stdout}\n--- stderr ---\n{Stderr}";
    }
}
