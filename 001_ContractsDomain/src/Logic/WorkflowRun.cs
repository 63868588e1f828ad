using System;

namespace Contracts.Domain.Logic;

/// <summary>
/// Reference to a workflow run; CreatedAt stays MinValue until a real time is assigned.
/// </summary>
public class WorkflowRun
{
    /// <summary>
    /// The ID of the workflow run.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// When this workflow run was created (in UTC).
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.MinValue;
}
