/*
 * Describes a child-thread handoff: agent type, thread, instance and boundary ids, display name,
 * flags for user replies and continuous-thread use or reuse, and a creation time that defaults to
 * UTC now.
 */
using System;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class SubAgentHandoff
{
    public AgentType AgentType { get; set; }
    public Guid ChildThreadId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool SupportsUserReplies { get; set; }
    public bool UsesContinuousThread { get; set; }
    public bool ReusedContinuousThread { get; set; }
    public Guid HandoffInstanceId { get; set; }
    public Guid BoundaryMessageId { get; set; }
    /// <summary>
    /// Stays null until a completion time is assigned.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
}
