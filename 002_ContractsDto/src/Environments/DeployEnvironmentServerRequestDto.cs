/*
 * Project, task and environment for a server deployment request.
 */
namespace Contracts.Dto.Environments;

public class DeployEnvironmentServerRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
