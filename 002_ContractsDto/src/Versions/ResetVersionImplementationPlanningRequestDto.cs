/*
 * Identifies the project version whose implementation planning is to be reset.
 */
namespace Contracts.Dto.Versions;

public class ResetVersionImplementationPlanningRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
}
