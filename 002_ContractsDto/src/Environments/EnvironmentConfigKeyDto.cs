/*
 * A configuration key name, paired with whether it is secret.
 */
namespace Contracts.Dto.Environments;

public class EnvironmentConfigKeyDto
{
    public string ConfigKey { get; set; } = string.Empty;
    public bool IsSecret { get; set; }
}
