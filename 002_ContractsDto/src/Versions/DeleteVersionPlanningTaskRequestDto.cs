/*
 * Identifies a planning task by Id within a project version, for deletion.
 */
namespace Contracts.Dto.Versions;

public class DeleteVersionPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid Id { get; set; }
}
