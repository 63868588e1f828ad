/*
 * The change to one file as unified diff text, together with its kind of change.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class FileDiffDto
{
    public string RelativePath { get; set; } = string.Empty;
    public DiffType DiffType { get; set; }
    public string UnifiedDiff { get; set; } = string.Empty;
}
