/*
 * Request describing one config change for a task: the operation to apply, the config name and
 * type, and an optional description. It also carries an optional plain value, an optional secret
 * value and an IsSecret flag.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

public class AddConfigDiffToTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public ConfigDiffOperation Operation { get; set; }
    public string ConfigName { get; set; } = string.Empty;
    public string? ConfigValue { get; set; }
    public string? SecretValue { get; set; }
    public string? Description { get; set; }
    public ConfigType Type { get; set; }
    public bool IsSecret { get; set; }
}
