namespace Contracts.Dto.Environments;

/// <summary>
/// Destroys the ZensaVex Cloud resources of an environment.
/// </summary>
public class DestroyZensaVexCloudEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
