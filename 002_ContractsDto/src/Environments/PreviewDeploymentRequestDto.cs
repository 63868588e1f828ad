/*
 * Preview request with a project, an optional environment name, and task ids that default to an
 * empty list.
 */
namespace Contracts.Dto.Environments;

public class PreviewDeploymentRequestDto
{
    public Guid ProjectId { get; set; }
    public string? EnvironmentName { get; set; }
    public List<Guid> TaskIds { get; set; } = [];
}
