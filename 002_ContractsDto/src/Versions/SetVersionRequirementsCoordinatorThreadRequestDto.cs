/*
 * Associates a thread ID with a version's requirements coordinator.
 */
namespace Contracts.Dto.Versions;

public class SetVersionRequirementsCoordinatorThreadRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid ThreadId { get; set; }
}
