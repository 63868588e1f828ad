/*
 * Two deployment providers; Azure is zero, so it is the default.
 */
namespace Contracts.Domain.Enums;

public enum DeploymentProviderType
{
    Azure,
    ZensaVexCloud
}
