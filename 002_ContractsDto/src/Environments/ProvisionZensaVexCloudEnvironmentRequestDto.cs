namespace Contracts.Dto.Environments;

/// <summary>
/// Provisions an environment on ZensaVex Cloud.
/// </summary>
public class ProvisionZensaVexCloudEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
