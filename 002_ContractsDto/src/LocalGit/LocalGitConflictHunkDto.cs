/*
 * One conflict region's line span, with optional base, ours and theirs snippet text.
 */
namespace Contracts.Dto.LocalGit;

public class LocalGitConflictHunkDto
{
    public int StartLine { get; set; }

    public int EndLine { get; set; }

    public string? BaseSnippet { get; set; }

    public string? OursSnippet { get; set; }

    public string? TheirsSnippet { get; set; }
}
