/*
 * Chat conversation entity holding an ordered message list, agent context, sub-agent
 * continuations, agent type, and the owning user with optional project and workspace ids.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Database.ChatMessages;

namespace Contracts.Domain.Database;

public class ChatThread : BaseEntity
{
    public List<BaseMessage> Messages { get; set; } = new List<BaseMessage>();

    /// <summary>
    /// Both this and LastUsedDateTime default to the UTC time the object is constructed.
    /// </summary>
    public DateTime InitiatedOn { get; set; } = DateTime.UtcNow;

    public DateTime LastUsedDateTime { get; set; } = DateTime.UtcNow;

    public AgentContext AgentContext { get; set; } = new AgentContext();
    public List<SubAgentContinuation> SubAgentContinuations { get; set; } = new();

    public AgentType AgentType { get; set; }

    public Guid UserId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? WorkspaceId { get; set; }

    public string? StopAfterToolCallId { get; set; }
}
