/*
 * Deployment status poll result. Completed and Success differ, and the Gitea workflow status may
 * be null.
 */
namespace Contracts.Dto.Environments;

public class GetDeploymentStatusResponseDto
{
    public bool Completed { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public GiteaWorkflowStatusDto? WorkflowStatus { get; set; }
}
