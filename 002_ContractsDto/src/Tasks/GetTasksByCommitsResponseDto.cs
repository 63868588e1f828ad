namespace Contracts.Dto.Tasks;

/// <summary>
/// Response DTO containing a list of tasks matching commit hashes
/// </summary>
public class GetTasksByCommitsResponseDto
{
    /// <summary>
    /// Defaults to empty, so a reply with no matches carries an empty list.
    /// </summary>
    public List<PlannedTaskDto> Tasks { get; set; } = new();
}
