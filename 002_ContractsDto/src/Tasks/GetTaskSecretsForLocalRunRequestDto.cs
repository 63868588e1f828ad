namespace Contracts.Dto.Tasks;

public class GetTaskSecretsForLocalRunRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}

/// <summary>
/// Environment variables for a local run; null when there are none for that side.
/// </summary>
public class TaskSecretsForLocalRunDto
{
    public Dictionary<string, string>? BackEndEnvVars { get; set; }
    public Dictionary<string, string>? FrontEndEnvVars { get; set; }
}
