namespace Contracts.Dto.Environments;

/// <summary>
/// BranchName and RunId identify the started deployment run for later status requests.
/// </summary>
public class StartDeployEnvironmentResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? BranchName { get; set; }
    public string? RunId { get; set; }
}

public class GetDeploymentStatusRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
}
