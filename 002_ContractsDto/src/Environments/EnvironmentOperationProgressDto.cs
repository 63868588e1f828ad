/*
 * Tracks an environment operation as an ordered list of named steps. Each step has a completion
 * flag and an optional error. Completed and Success are separate, so a finished run can still
 * report failure. The token-expiry and reauth flags report credential problems.
 */
namespace Contracts.Dto.Environments;

public class EnvironmentOperationProgressDto
{
    public string EnvironmentName { get; set; } = string.Empty;
    public bool SupabaseTokenExpired { get; set; }
    public bool AzureReauthRequired { get; set; }
    public List<EnvironmentOperationStepDto> Steps { get; set; } = [];
    public bool Completed { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class EnvironmentOperationStepDto
{
    public string StepName { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public string? ErrorMessage { get; set; }
}
