/*
 * Request to complete a task, stating whether its repository changes are ready to merge.
 */
namespace Contracts.Dto.Tasks;

public class CompleteTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public bool RepositoryChangesReadyForMerge { get; set; }
}
