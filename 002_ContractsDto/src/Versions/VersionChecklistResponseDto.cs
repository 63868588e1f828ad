/*
 * Result of a checklist operation: success, a message and the checklist items.
 */
namespace Contracts.Dto.Versions;

public class VersionChecklistResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<VersionChecklistItemDto> Checklist { get; set; } = new();
}
