/*
 * One checklist entry: its ID, its text and whether it is done.
 */
namespace Contracts.Dto.Versions;

public class VersionChecklistItemDto
{
    public Guid Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsDone { get; set; }
}
