/*
 * Pairs a request to change one project file with its answer, which echoes the dry-run flag and
 * may carry a preview and the list of changed files.
 */
namespace Contracts.Dto;

/// <summary>
/// Either UnifiedDiff or NewContent gives the change; DryRun only previews it.
/// </summary>
public class UpdateFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
    public string? UnifiedDiff { get; set; }
    public string? NewContent { get; set; }
    public bool DryRun { get; set; }
    public string? UserEditedContent { get; set; }
}

public class UpdateFileResponseDto
{
    public bool Success { get; set; }
    public bool DryRun { get; set; }
    public string? Message { get; set; }
    public string? PreviewContent { get; set; }
    /// <summary>
    /// Starts empty, not null.
    /// </summary>
    public List<string> ChangedFiles { get; set; } = new();
}
