/*
 * Lists tier options for one resource key under a deployment provider. Options starts empty.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

public class EnvironmentTierCatalogDto
{
    public DeploymentProviderType Provider { get; set; }
    public string ResourceKey { get; set; } = string.Empty;
    public List<EnvironmentTierOptionDto> Options { get; set; } = [];
}
