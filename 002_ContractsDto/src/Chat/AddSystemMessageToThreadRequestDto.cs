/*
 * Asks to add a system message's text to a given thread.
 */
namespace Contracts.Dto.Chat;

public class AddSystemMessageToThreadRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
