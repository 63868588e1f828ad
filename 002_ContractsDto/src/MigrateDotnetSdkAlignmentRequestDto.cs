/*
 * Carries a project id with the deploy YAML and global.json contents as strings.
 */
namespace Contracts.Dto;

public class MigrateDotnetSdkAlignmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string DeployYmlContent { get; set; } = string.Empty;
    public string GlobalJsonContent { get; set; } = string.Empty;
}
