/*
 * One config change: the operation and the config value it applies to.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class ConfigDiffDto
{
    public ConfigDiffOperation Operation { get; set; }
    public ConfigValueDto Value { get; set; } = new();
}
