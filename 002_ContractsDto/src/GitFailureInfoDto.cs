/*
 * Describes a git failure as a message, its kind and optional diagnostic details.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class GitFailureInfoDto
{
    public string Message { get; set; } = string.Empty;

    public GitFailureKind Kind { get; set; }

    public string? DiagnosticDetails { get; set; }
}
