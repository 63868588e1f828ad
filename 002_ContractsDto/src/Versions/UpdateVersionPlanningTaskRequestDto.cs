/*
 * Updates a version planning task by Id. Name, narrative and the dependency list are nullable and
 * can be left unset, but TaskType, as an enum, always has a value.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class UpdateVersionPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid Id { get; set; }
    public TaskType TaskType { get; set; }
    public string? Name { get; set; }
    public string? DevelopmentNarrative { get; set; }
    public List<Guid>? DependsOnTaskIds { get; set; }
}
