/*
 * Carries a project ID and the list of config values to update for it.
 */
namespace Contracts.Dto;

public class UpdateProjectConfigValuesRequestDto
{
    public Guid ProjectId { get; set; }
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
}
