namespace Contracts.Domain.Enums;

/// <summary>
/// Get is zero and is the default operation.
/// </summary>
public enum VersionChecklistOperation
{
	/// <summary>Read planningTasksActions only; clears willImplement flags until reintent.</summary>
	Get,
	/// <summary>Replace all action flags in one operation (checklist window save).</summary>
	ReplaceAll,
	/// <summary>Add a new checklist item after the last one, or after <c>afterItemId</c> when set.</summary>
	Add,
	/// <summary>Update text and/or checked state for an existing item.</summary>
	Update,
	/// <summary>Mark an item complete and optionally pass execution notes.</summary>
	SetDone,
	/// <summary>Remove an item from the checklist.</summary>
	Remove,
	/// <summary>Move an item after another item (target may be <c>Root</c> for top of list).</summary>
	Reorder
}
