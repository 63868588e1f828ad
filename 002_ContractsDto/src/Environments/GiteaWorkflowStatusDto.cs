namespace Contracts.Dto.Environments;

/// <summary>
/// Status of the git host workflow run of a deployment.
/// </summary>
public class GiteaWorkflowStatusDto
{
}
