using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

/// <summary>
/// Moves an environment to another ZensaVex Cloud tier.
/// </summary>
public class ResizeZensaVexCloudEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public ZensaVexCloudTier TargetTier { get; set; }
}
