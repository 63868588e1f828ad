/*
 * Asks to create a project locally in a workspace, with an optional description and two opt-in
 * flags.
 */
namespace Contracts.Dto;

public class CreateLocalProjectRequestDto
{
    public Guid WorkspaceId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectDescription { get; set; }
    public bool CreateDesktopElectronProject { get; set; }
    public bool UseVersionFlow { get; set; }
}
