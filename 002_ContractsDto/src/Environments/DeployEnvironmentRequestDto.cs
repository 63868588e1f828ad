/*
 * Project, task and environment for a deployment request.
 */
namespace Contracts.Dto.Environments;

public class DeployEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
