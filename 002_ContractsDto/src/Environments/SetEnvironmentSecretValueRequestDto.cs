/*
 * Sets one secret config value for an environment, naming the key, the value and its ConfigType.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

public class SetEnvironmentSecretValueRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string ConfigKey { get; set; } = string.Empty;
    public string SecretValue { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
}
