/*
 * Describes one planned task for the client, from identity, branch and status to its threads and
 * config diffs.
 */
using Contracts.Dto.Chat;

namespace Contracts.Dto.Tasks;

/// <summary>
/// A planned task as the cloud's TaskManager returns it.
/// </summary>
public class PlannedTaskDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? BranchName { get; set; }
    public Contracts.Domain.Enums.TaskStatus Status { get; set; }
    public Guid? AssignedToUserId { get; set; }
    public bool CanResumeOrImplement { get; set; }
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<ThreadSummaryDto> ImplementationThreads { get; set; } = new();
    public List<ConfigDiffDto> ConfigDiffs { get; set; } = new();
}
