/*
 * Result of checks on an environment, with credential flags and a non-null message. It also
 * carries optional provisioning info and an optional project snapshot.
 */
using Contracts.Dto.Projects;

namespace Contracts.Dto.Environments;

public class EnvironmentPreflightResultDto
{
    public bool Success { get; set; }
    public bool SupabaseTokenExpired { get; set; }
    public bool AzureReauthRequired { get; set; }
    public string Message { get; set; } = string.Empty;
    public ProjectProvisioningInfoDto? ProvisioningInfo { get; set; }
    public ProjectFullDto? Project { get; set; }
}
