/*
 * Describes one configuration entry, which may be secret and linked to a secret id.
 */
using System;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class ConfigValue
{
    public ConfigValue()
    {
    }

    /// <summary>
    /// Only name and type are required. Value, secret id and description default to null and the
    /// secret flag to false when omitted.
    /// </summary>
    public ConfigValue(string name, ConfigType type, string? value = null,
        bool isSecret = false, Guid? secretId = null, string? description = null)
    {
        Name = name;
        Type = type;
        Value = value;
        IsSecret = isSecret;
        SecretId = secretId;
        Description = description;
    }

    public string Name { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }
}
