/*
 * Project, environment name and database password used to create an environment.
 */
namespace Contracts.Dto.Environments;

public class CreateEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string DatabasePassword { get; set; } = string.Empty;
}
