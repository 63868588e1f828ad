/*
 * Provisioning outcome with a message and a frontend domain, both non-null strings.
 */
namespace Contracts.Dto.Environments;

public class ProvisionZensaVexCloudEnvironmentResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FrontendDomain { get; set; } = string.Empty;
}
