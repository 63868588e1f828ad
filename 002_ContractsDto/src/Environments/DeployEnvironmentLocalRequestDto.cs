/*
 * Project, task and environment for a local deployment request.
 */
namespace Contracts.Dto.Environments;

public class DeployEnvironmentLocalRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
