using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Updates the status and notes for one interview checklist item.
/// </summary>
public class UpdateOrganizationInterviewChecklistRequestDto
{
    /// <summary>
    /// Checklist item whose status and notes are replaced.
    /// </summary>
    public OrganizationContextInterviewChecklistItemType Item { get; set; }
    /// <summary>
    /// Free-form status string; it is not restricted to a fixed set of values here.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string NotesMarkdown { get; set; } = string.Empty;
}
