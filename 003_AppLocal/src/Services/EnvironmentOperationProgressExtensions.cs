using Contracts.Dto.Environments;

namespace App.Local.Services;

/// <summary>
/// Helpers for the shared progress object an environment operation streams: copies, merging an
/// engine's steps, and the two endings.
/// </summary>
public static class EnvironmentOperationProgressExtensions
{
    /// <summary>
    /// A copy of the progress and each step, so later changes do not show in items already sent.
    /// </summary>
    public static EnvironmentOperationProgressDto Snapshot(this EnvironmentOperationProgressDto progress) => new()
    {
        EnvironmentName = progress.EnvironmentName,
        SupabaseTokenExpired = progress.SupabaseTokenExpired,
        AzureReauthRequired = progress.AzureReauthRequired,
        Completed = progress.Completed,
        Success = progress.Success,
        ErrorMessage = progress.ErrorMessage,
        Steps = progress.Steps.Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage }).ToList()
    };

    /// <summary>
    /// Ends the operation as failed with the message.
    /// </summary>
    public static EnvironmentOperationProgressDto FailWith(this EnvironmentOperationProgressDto progress, string message)
    {
        progress.Completed = true;
        progress.Success = false;
        progress.ErrorMessage = message;
        return progress.Snapshot();
    }

    /// <summary>
    /// Ends the operation as successful.
    /// </summary>
    public static EnvironmentOperationProgressDto Finalize(this EnvironmentOperationProgressDto progress)
    {
        progress.Completed = true;
        progress.Success = true;
        progress.ErrorMessage = null;
        return progress.Snapshot();
    }

    /// <summary>
    /// Merges an engine's snapshot into the shared progress: its steps are updated by name or
    /// added, and its sign-in flags are kept once set. Completion stays with the caller.
    /// </summary>
    public static void ApplyStepProgress(this EnvironmentOperationProgressDto progress, EnvironmentOperationProgressDto stepProgress)
    {
        progress.SupabaseTokenExpired |= stepProgress.SupabaseTokenExpired;
        progress.AzureReauthRequired |= stepProgress.AzureReauthRequired;
        foreach (var step in stepProgress.Steps ?? [])
        {
            var existing = progress.Steps.FirstOrDefault(s => s.StepName == step.StepName);
            if (existing is null)
            {
                progress.Steps.Add(new EnvironmentOperationStepDto { StepName = step.StepName, IsCompleted = step.IsCompleted, ErrorMessage = step.ErrorMessage });
            }
            else
            {
                existing.IsCompleted = step.IsCompleted;
                existing.ErrorMessage = step.ErrorMessage;
            }
        }
    }
}
