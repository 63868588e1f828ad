using Contracts.Domain.Enums;

namespace Contracts.Domain.Database.ChatMessages;

/// <summary>
/// Base of every chat message; each subclass sets Type in its constructor.
/// </summary>
public abstract class BaseMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public ChatMessageType Type { get; set; }
}
