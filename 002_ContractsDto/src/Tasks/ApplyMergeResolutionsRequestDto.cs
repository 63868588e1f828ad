/*
 * Request that applies merge conflict resolutions to one task in a project.
 */
namespace Contracts.Dto.Tasks;

public class ApplyMergeResolutionsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public List<ConflictResolutionDto> Resolutions { get; set; } = new();
}

/// <summary>
/// One resolved file: its path and the full resolved content for that path.
/// </summary>
public class ConflictResolutionDto
{
    public string FilePath { get; set; } = string.Empty;
    public string ResolvedContent { get; set; } = string.Empty;
}
