using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

public class AddPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public TaskType TaskType { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DevelopmentNarrative { get; set; } = string.Empty;
    /// <summary>
    /// List of task IDs that this task depends on. Dependencies must be resolved (completed) before this task can begin.
    /// Dependencies must be existing task IDs, or other tasks created in this same batch via planningActions.
    /// </summary>
    public List<Guid> DependsOnTaskIds { get; set; } = new();
}
