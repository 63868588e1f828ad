/*
 * Identifies the environment to delete by project id and name.
 */
namespace Contracts.Dto.Environments;

public class DeleteEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
