/*
 * Has the same workflow update fields as the request form, but without project and version IDs.
 */
namespace Contracts.Dto.Versions;

public class UpdateVersionWorkflowToolCallDto
{
    public string ExistingWorkflowName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
