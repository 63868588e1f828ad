/*
 * Batch config update for one environment: values to set and keys to remove. Both lists default to
 * empty.
 */
namespace Contracts.Dto.Environments;

public class SetEnvironmentConfigValuesRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public List<ConfigValueDto> ConfigValues { get; set; } = [];
    public List<EnvironmentConfigKeyDto> ConfigsToRemove { get; set; } = [];
}
