/*
 * Failure kind with user-facing guidance and separate diagnostic details, both defaulting to
 * empty.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

public class LocalGitFailureDto
{
    public LocalGitFailureKind FailureKind { get; set; }

    public string UserGuidance { get; set; } = string.Empty;

    public string DiagnosticDetails { get; set; } = string.Empty;
}
