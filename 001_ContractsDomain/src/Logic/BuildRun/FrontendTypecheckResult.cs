/*
 * TypeScript typecheck outcome set at initialization. ToString works as in BackendBuildResult: it
 * prints both output streams only on failure and never the diagnostics.
 */
namespace Contracts.Domain.Logic.BuildRun;
public class FrontendTypecheckResult
{
    public bool Success { get; init; }
    public IReadOnlyList<TypeScriptDiagnostic> Diagnostics { get; init; }
        = Array.Empty<TypeScriptDiagnostic>();
    public string Stdout { get; init; } = string.Empty;
    public string Stderr { get; init; } = string.Empty;

    public override string ToString()
    {
        return Success
            ? "Success"
            : $"Failed\n--- stdout ---\n{Stdout}\n--- stderr ---\n{Stderr}";
    }
}
