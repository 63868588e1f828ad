/*
 * Records an agent type, a child thread id and a display name, with creation and last-used times
 * that both default to the current UTC time.
 */
using System;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class SubAgentContinuation
{
    public AgentType AgentType { get; set; }
    public Guid ChildThreadId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastUsedAt { get; set; } = DateTime.UtcNow;
}
