/*
 * Identifies one task within a project version, to fetch its details.
 */
namespace Contracts.Dto.Versions;

public class GetVersionTaskDetailsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid TaskId { get; set; }
}
