namespace Contracts.Dto;

/// <summary>
/// Tool call DTO for updating the project overview from the Onboarding agent (no projectId or version).
/// </summary>
public class UpdateOverviewToolCallDto
{
    /// <summary>
    /// Defaults to empty, so a call that omits the overview sends empty text rather than null.
    /// </summary>
    public string Overview { get; set; } = string.Empty;
}
