/*
 * Renames or redescribes a version workflow found by ExistingWorkflowName; Name and Description
 * carry its new values.
 */
namespace Contracts.Dto.Versions;

public class UpdateVersionWorkflowRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string ExistingWorkflowName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
