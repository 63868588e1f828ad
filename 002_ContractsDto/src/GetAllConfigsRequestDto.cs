namespace Contracts.Dto;

public class GetAllConfigsRequestDto
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// Null or empty means the project's own values without a task's diffs.
    /// </summary>
    public string? TaskId { get; set; }
}

public class GetAllConfigsResponseDto
{
    public List<ConfigItemDto> Configs { get; set; } = new();
}
