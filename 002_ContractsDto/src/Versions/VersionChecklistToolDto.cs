/*
 * Checklist operation fields that match the request form but carry no project or version IDs, for
 * use in tool calls.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class VersionChecklistToolDto
{
    public VersionChecklistOperation Operation { get; set; }
    public List<VersionChecklistItemDto> Items { get; set; } = new();
    public Guid? ItemId { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool? IsDone { get; set; }
    public List<Guid> OrderedIds { get; set; } = new();
}
