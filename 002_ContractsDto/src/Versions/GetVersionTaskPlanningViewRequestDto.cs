/*
 * Identifies the project version whose task planning view is requested.
 */
namespace Contracts.Dto.Versions;

public class GetVersionTaskPlanningViewRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
}
