using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class UpdateConfigRequestDto
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// With a task the change is stored as a config diff of that task; without one it goes to the
    /// project.
    /// </summary>
    public Guid? TaskId { get; set; }
    public string Name { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
    public string? Description { get; set; }
    public ConfigDiffOperation Operation { get; set; }
}
