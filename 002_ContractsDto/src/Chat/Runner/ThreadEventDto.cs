/*
 * Describes one thread event; the type string defaults to ThreadMessageAppended, and the event may
 * carry a snapshot, an untyped message, an error and the thread status.
 */
using System;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Chat.Runner;
public class ThreadEventDto
{
    public string Type { get; set; } = "ThreadMessageAppended";
    public string ThreadId { get; set; } = string.Empty;
    public ThreadSnapshotDto? Snapshot { get; set; }
    public object? Message { get; set; }
    public string? ErrorMessage { get; set; }
    public ThreadStatus ThreadStatus { get; set; }
}
