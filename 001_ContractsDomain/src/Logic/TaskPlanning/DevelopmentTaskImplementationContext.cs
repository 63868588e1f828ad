/*
 * Bundles an architecture model, a conversation history list that starts empty, and the current
 * implementation phase.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SemanticModel;
using Contracts.Domain.Database.ChatMessages;

namespace Contracts.Domain.Logic.TaskPlanning;

public class DevelopmentTaskImplementationContext
{
    public ArchitectureModel SemanticModel { get; set; }
    public List<BaseMessage> ConversationHistory { get; set; } = new();
    public ImplementationPhase CurrentPhase { get; set; }
}
