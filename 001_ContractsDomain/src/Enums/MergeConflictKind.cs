/*
 * Merge conflict kinds; AddDelete and DeleteAdd reuse existing values, and the last two jump to 10
 * and 99.
 */
namespace Contracts.Domain.Enums;

public enum MergeConflictKind
{
    ModifyModify,
    InsertInsert,
    DeleteInsert,
    InsertDelete,
    // Backward-compatible aliases
    AddDelete = InsertDelete,
    DeleteAdd = DeleteInsert,
    RenameModify = 10,
    Other = 99
}
