namespace Contracts.Dto;

/// <summary>
/// Marks the software-definition session complete and stores closing guidance.
/// </summary>
public class FinishOwnerSoftwareDefinitionSessionRequestDto
{
    /// <summary>
    /// Both texts default to empty, so an omitted field is stored as an empty string rather than
    /// null.
    /// </summary>
    public string ClosingSummaryMarkdown { get; set; } = string.Empty;
    public string SuggestedNextStepMarkdown { get; set; } = string.Empty;
}
