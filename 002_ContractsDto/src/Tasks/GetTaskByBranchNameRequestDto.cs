/*
 * Looks up a task within a project by the name of its branch.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskByBranchNameRequestDto
{
    public Guid ProjectId { get; set; }
    public string BranchName { get; set; } = string.Empty;
}
