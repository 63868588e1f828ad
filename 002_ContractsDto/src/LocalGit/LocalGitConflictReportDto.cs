/*
 * Summarises a git conflict: the operation, the kind, the branch, an optional merge target, the
 * conflicted files, and whether unmerged index entries remain.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

public class LocalGitConflictReportDto
{
    public string Operation { get; set; } = string.Empty;

    public LocalGitConflictKind Kind { get; set; }

    public string BranchName { get; set; } = string.Empty;

    public string? MergeTarget { get; set; }

    public List<LocalGitConflictFileDto> Files { get; set; } = [];

    public bool HasUnmergedEntries { get; set; }
}
