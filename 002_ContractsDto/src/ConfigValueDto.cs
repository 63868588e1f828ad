/*
 * Holds one named, typed config entry; the full constructor fills all six properties, leaving
 * value, secret id and description null and the secret flag false when only name and type are
 * passed.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Same shape as the domain ConfigValue; the parameterless constructor is there for serializers.
/// </summary>
public class ConfigValueDto
{
    public ConfigValueDto()
    {
    }

    public ConfigValueDto(string name, ConfigType type, string? value = null,
        bool isSecret = false, Guid? secretId = null, string? description = null)
    {
        Name = name;
        Type = type;
        Value = value;
        IsSecret = isSecret;
        SecretId = secretId;
        Description = description;
    }

    /// <summary>
    /// Stays empty only when built without arguments.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }
}
