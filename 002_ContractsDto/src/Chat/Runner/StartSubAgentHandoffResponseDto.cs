/*
 * Repeats the parent thread and tool call ids, adds success and error fields, and may carry the
 * handoff plus snapshots of the child and parent threads.
 */
namespace Contracts.Dto.Chat.Runner;

public class StartSubAgentHandoffResponseDto
{
    public string ParentThreadId { get; set; } = string.Empty;
    public string ParentToolCallId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public SubAgentHandoffDto? Handoff { get; set; }
    public ThreadSnapshotDto? ChildSnapshot { get; set; }
    public ThreadSnapshotDto? ParentSnapshot { get; set; }
}
