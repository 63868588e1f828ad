/*
 * Result of a local git operation: success, kind and user message. It can also carry a commit SHA,
 * failure details, a conflict report, a related task id and a call-to-action kind, and each of
 * these is nullable.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

public class LocalGitOperationResultDto
{
    public bool Success { get; set; }

    public LocalGitOperationResultKind Kind { get; set; }

    public string UserMessage { get; set; } = string.Empty;

    public string? CommitSha { get; set; }

    public LocalGitFailureDto? Failure { get; set; }

    public LocalGitConflictReportDto? Conflict { get; set; }

    public string? RelatedTaskId { get; set; }

    public GitCheckoutBlockedCtaKind? CtaKind { get; set; }
}
