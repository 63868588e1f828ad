/*
 * Constant string keys for sub-agent metadata entries, each starting with the subAgent. prefix;
 * changing a value changes the key that code reads and writes.
 */
namespace Contracts.Domain.Logic;

public static class SubAgentMetadataKeys
{
    public const string IsSubAgent = "subAgent.isSubAgent";
    public const string ParentThreadId = "subAgent.parentThreadId";
    public const string ParentToolCallId = "subAgent.parentToolCallId";
    public const string DisplayName = "subAgent.displayName";
    public const string Assignment = "subAgent.assignment";
    public const string Overview = "subAgent.overview";
    public const string Design = "subAgent.design";
    public const string ActiveTask = "subAgent.activeTask";
}
