/*
 * Carries one reported problem: its kind and target, an optional file position and code, and a
 * message that defaults to empty.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.BuildAndRun;

public class ProblemDto
{
    public ProblemKind Kind { get; set; }
    public ProblemTarget Target { get; set; }
    public string? File { get; set; }
    public int? Line { get; set; }
    public int? Column { get; set; }
    public string? Code { get; set; }
    public string Message { get; set; } = string.Empty;
}
