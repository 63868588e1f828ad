namespace Contracts.Dto.Tasks;

/// <summary>
/// Request to begin a task completion review, which starts a workflow for tracking the review process.
/// </summary>
public class BeginTaskCompletionReviewRequestDto
{
    /// <summary>
    /// Ids are strings here, not Guids, and default to empty.
    /// </summary>
    public string ProjectId { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string ThreadId { get; set; } = string.Empty; // The ID of the thread that initiated the review
}
