/*
 * Pairs a configuration operation with the value it applies to.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class ConfigDiff
{
    public ConfigDiffOperation Operation { get; set; }
    public ConfigValue Value { get; set; } = new();
}
