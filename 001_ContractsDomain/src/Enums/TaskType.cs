/*
 * Task categories; Development is zero and therefore the default value.
 */
namespace Contracts.Domain.Enums;

public enum TaskType
{
    Development,
    BugFix,
    Refactor,
    Ui
}
