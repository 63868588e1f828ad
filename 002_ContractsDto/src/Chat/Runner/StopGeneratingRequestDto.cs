/*
 * Stops a thread, optionally naming a message to roll back and describing the active tool call and
 * whether it is cancellable.
 */
namespace Contracts.Dto.Chat.Runner;

public class StopGeneratingRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public string? RollbackClientMessageId { get; set; }
    public string? ActiveToolCallId { get; set; }
    public bool ActiveToolCallIsCancellable { get; set; }
    public string? ActiveToolName { get; set; }
}
