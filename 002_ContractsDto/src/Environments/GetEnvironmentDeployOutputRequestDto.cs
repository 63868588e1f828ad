/*
 * Project id and environment name whose deployment output is requested.
 */
namespace Contracts.Dto.Environments;

public class GetEnvironmentDeployOutputRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
