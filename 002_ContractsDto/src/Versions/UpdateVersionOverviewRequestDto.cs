/*
 * Replaces one version's overview text; Overview defaults to empty, not null.
 */
namespace Contracts.Dto.Versions;

public class UpdateVersionOverviewRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string Overview { get; set; } = string.Empty;
}
