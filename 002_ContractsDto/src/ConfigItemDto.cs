using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// One config entry as the project and its task see it; Value is null for secrets.
/// </summary>
public class ConfigItemDto
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public ConfigType Type { get; set; }
    public bool IsSecret { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }
}
