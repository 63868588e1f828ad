using App.Local.Models.EnvironmentProvisioning;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning;

/// <summary>
/// One provider's part of an environment: checks before creation, creation, finishing touches and
/// removal, each streaming progress snapshots.
/// </summary>
public interface IEnvironmentProvisioningEngine
{
    Task<EnvironmentPreflightResultDto> PreflightAsync(CreateEnvironmentRequestDto request, CancellationToken cancellationToken = default);
    IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionAsync(EnvironmentProvisioningContext context, CancellationToken cancellationToken = default);
    IAsyncEnumerable<EnvironmentOperationProgressDto> FinalizeAsync(EnvironmentProvisioningContext context, CancellationToken cancellationToken = default);
    IAsyncEnumerable<EnvironmentOperationProgressDto> DeprovisionAsync(EnvironmentProvisioningContext context, CancellationToken cancellationToken = default);
}
