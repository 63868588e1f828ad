namespace Contracts.Dto;

/// <summary>
/// Marks the organization-context session complete and stores closing guidance.
/// </summary>
public class FinishOrganizationContextSessionRequestDto
{
    /// <summary>
    /// Both texts default to empty, so an omitted field is stored as an empty string rather than
    /// null.
    /// </summary>
    public string ClosingSummaryMarkdown { get; set; } = string.Empty;
    public string SuggestedNextStepMarkdown { get; set; } = string.Empty;
}
