/*
 * Captures a thread's id, agent type, status and messages; the message list starts empty and holds
 * untyped objects.
 */
using Contracts.Domain.Enums;
using System.Collections.Generic;

namespace Contracts.Dto.Chat.Runner;
public class ThreadSnapshotDto
{
    public string ThreadId { get; set; } = string.Empty;
    public List<object> Messages { get; set; } = new();
    public AgentType AgentType { get; set; }
    public ThreadStatus ThreadStatus { get; set; }
}
