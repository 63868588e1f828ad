/*
 * Reports each stop action as its own flag (cancellation requested, tool call cancelled,
 * stop-after-tool marked, human message rolled back) plus the rolled-back content and attachments,
 * which may be null.
 */
using System.Collections.Generic;

namespace Contracts.Dto.Chat.Runner;

public class StopGeneratingResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool DidRequestCancellation { get; set; }
    public bool DidCancelToolCall { get; set; }
    public bool DidMarkStopAfterTool { get; set; }
    public bool DidRollbackHumanMessage { get; set; }
    public string? RolledBackMessageContent { get; set; }
    public List<string>? RolledBackAttachments { get; set; }
}
