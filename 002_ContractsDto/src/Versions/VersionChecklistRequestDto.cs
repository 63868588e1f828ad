/*
 * Carries a checklist operation for one project version. Alongside it travel an item list, an
 * optional item ID, text, an optional done flag and an ordered list of IDs, each keeping its
 * default when unset.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class VersionChecklistRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public VersionChecklistOperation Operation { get; set; }
    public List<VersionChecklistItemDto> Items { get; set; } = new();
    public Guid? ItemId { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool? IsDone { get; set; }
    public List<Guid> OrderedIds { get; set; } = new();
}
