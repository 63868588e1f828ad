/*
 * Sets the device platform posture of one version within a project.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class UpdateVersionDevicePlatformPostureRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
}
