/*
 * Identifies the project and the task whose config diffs are to be cleared.
 */
namespace Contracts.Dto.Tasks;

public class ClearTaskConfigDiffsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}
