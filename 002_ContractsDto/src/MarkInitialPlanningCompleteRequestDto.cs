namespace Contracts.Dto;

/// <summary>
/// Request to mark initial planning as complete
/// </summary>
public class MarkInitialPlanningCompleteRequestDto
{
    /// <summary>
    /// The project whose initial planning is being marked complete.
    /// </summary>
    public Guid ProjectId { get; set; }
}
