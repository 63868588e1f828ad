namespace Contracts.Domain.Database;

/// <summary>
/// Links one responsibility, by name, to its assignee.
/// </summary>
public class ResponsibilityAssignment
{
    /// <summary>
    /// The name of the responsibility definition this assignment applies to.
    /// </summary>
    public string ResponsibilityName { get; set; } = string.Empty;

    /// <summary>
    /// The assignee responsible for this responsibility.
    /// </summary>
    public ResponsibilityAssignee Assignee { get; set; } = new();
}
