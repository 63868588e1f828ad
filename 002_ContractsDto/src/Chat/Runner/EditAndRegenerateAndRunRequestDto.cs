/*
 * Names a thread and one of its user messages by Guid, supplies replacement content and optional
 * attachments, and may override model, reasoning effort and verbosity, each nullable.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Chat.Runner;

public class EditAndRegenerateAndRunRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public Guid TargetUserMessageId { get; set; }
    public string NewContent { get; set; } = string.Empty;
    public List<string>? Attachments { get; set; }
    public string? Model { get; set; }
    public string? ReasoningEffort { get; set; }
    public string? Verbosity { get; set; }
}
