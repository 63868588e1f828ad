/*
 * Groups a user id with the environment request, provisioning info, project and environment DTOs
 * in one object; every property must be set at creation and cannot change afterwards.
 */
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Models.EnvironmentProvisioning;

public sealed class EnvironmentProvisioningContext
{
    public required Guid UserId { get; init; }
    public required CreateEnvironmentRequestDto Request { get; init; }
    public required ProjectProvisioningInfoDto ProvisioningInfo { get; init; }
    public required ProjectFullDto Project { get; init; }
    public required ProjectEnvironmentDto Environment { get; init; }
}
