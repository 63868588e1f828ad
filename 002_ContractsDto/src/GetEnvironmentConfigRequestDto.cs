/*
 * Identifies an environment by project id and name; an unset name is empty.
 */
namespace Contracts.Dto;

public class GetEnvironmentConfigRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
