namespace Contracts.Domain.Logic.TaskPlanning;

/// <summary>
/// Implementation progress for an approved task (IMPLEMENT TASKS). Persisted as “task state” in UI copy.
/// </summary>
public enum TaskImplementationStatus
{
    /// <summary>No agent has started the approved task loop yet.</summary>
    NotStarted = 0,

    /// <summary>An agent session is actively implementing.</summary>
    InProgress = 1,

    /// <summary>Agent paused to ask the user something, or waiting on external input.</summary>
    ClarificationRequested = 2,

    /// <summary>All implementation work for this task is finished.</summary>
    Completed = 3,

    /// <summary>Terminal error reported from automation or sandbox pipelines.</summary>
    Error = 4
}
