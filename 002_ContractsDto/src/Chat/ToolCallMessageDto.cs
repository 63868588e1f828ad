namespace Contracts.Dto.Chat;

/// <summary>
/// A tool call in a chat thread; Response stays empty until the tool call is answered. Type is
/// always the class name, as in HumanMessageDto.
/// </summary>
public class ToolCallMessageDto
{
    public string Type { get; set; } = nameof(ToolCallMessageDto);
    public string? Response { get; set; }
}
