using System.Collections.Generic;
using Contracts.Domain.Database;

namespace Contracts.Domain.Logic;

/// <summary>
/// Context for an agent's execution, providing information about the environment and state.
/// </summary>
public class AgentContext
{
    public DirectoryNode? DirectoryNode { get; set; }
    public Database.SystemContext? SystemContext { get; set; }
    public string? ModelOverride { get; set; }
    public string? ReasoningEffort { get; set; }
    public string? Verbosity { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so callers can add entries without a null check; any other
    /// fields arrive unset and may stay null.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new();
}
