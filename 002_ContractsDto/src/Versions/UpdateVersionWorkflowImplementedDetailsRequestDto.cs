/*
 * Stores implemented-details text for a version workflow found by name, with the project and
 * version IDs added.
 */
namespace Contracts.Dto.Versions;

public class UpdateVersionWorkflowImplementedDetailsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string WorkflowName { get; set; } = string.Empty;
    public string ImplementedDetails { get; set; } = string.Empty;
}
