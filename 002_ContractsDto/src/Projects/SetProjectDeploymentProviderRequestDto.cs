/*
 * Chooses which deployment provider a project uses.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Projects;

public class SetProjectDeploymentProviderRequestDto
{
    public Guid ProjectId { get; set; }
    public DeploymentProviderType DeploymentProvider { get; set; }
}
