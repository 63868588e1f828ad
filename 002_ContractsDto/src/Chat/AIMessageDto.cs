namespace Contracts.Dto.Chat;

/// <summary>
/// An AI reply in a chat thread.
/// </summary>
public class AIMessageDto
{
}
