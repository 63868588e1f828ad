using Contracts.Dto.LocalGit;

namespace Contracts.Dto.Tasks;

/// <summary>
/// Result of opening a task for work: the task, its thread and the two file trees of the project.
/// ThreadId is Guid.Empty when no thread could be attached.
/// </summary>
public class WorkTaskWithFileTreesResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public PlannedTaskDto? Task { get; set; }
    public FileTreeDirectoryDto? PhysicalFileTree { get; set; }
    public FileTreeDirectoryDto? ArchitectureModelFileTree { get; set; }
    public Guid ThreadId { get; set; }
    public bool NewThread { get; set; }
    public bool ShouldRefreshThread { get; set; }
    public string? RefreshThreadToken { get; set; }
    public bool HasPendingToolCall { get; set; }
    public bool IsDirectoryInUse { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
}
