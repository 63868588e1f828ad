/*
 * Adds a planning task to a specific project version, with its type, name, narrative and the IDs
 * of the tasks it depends on.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class AddVersionPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public TaskType TaskType { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DevelopmentNarrative { get; set; } = string.Empty;
    public List<Guid> DependsOnTaskIds { get; set; } = new();
}
