/*
 * Describes one conflicted file: its path, a conflict type that defaults to "Unknown", which index
 * stages exist, and the conflict hunks.
 */
namespace Contracts.Dto.LocalGit;

public class LocalGitConflictFileDto
{
    public string Path { get; set; } = string.Empty;

    public string ConflictType { get; set; } = "Unknown";

    /// <summary>
    /// In git's index, stage 1 is the base, stage 2 is ours and stage 3 is theirs.
    /// </summary>
    public bool HasStage1 { get; set; }

    public bool HasStage2 { get; set; }

    public bool HasStage3 { get; set; }

    public List<LocalGitConflictHunkDto> Hunks { get; set; } = [];
}
