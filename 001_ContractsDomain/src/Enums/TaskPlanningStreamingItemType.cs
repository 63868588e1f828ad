/*
 * Kinds of streamed task planning items; TaskListUpdate is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum TaskPlanningStreamingItemType
{
    TaskListUpdate,
    NewTask,
    ClarificationQuestion
}
