using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.BuildRun;

/// <summary>
/// One compiler diagnostic of a build.
/// </summary>
public class BuildError
{
    public string? FilePath { get; set; }
    public int Line { get; set; }
    public int Column { get; set; }
    public string? ErrorCode { get; set; }
    public ErrorSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}
