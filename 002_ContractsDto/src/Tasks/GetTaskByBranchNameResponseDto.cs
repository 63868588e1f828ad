namespace Contracts.Dto.Tasks;

/// <summary>
/// Response DTO containing a single task matching a branch name
/// </summary>
public class GetTaskByBranchNameResponseDto
{
    /// <summary>
    /// Null when no task matches the branch name.
    /// </summary>
    public PlannedTaskDto? Task { get; set; }
}
