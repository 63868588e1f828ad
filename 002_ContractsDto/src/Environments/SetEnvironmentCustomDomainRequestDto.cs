/*
 * Sets an environment's custom domain. CustomDomain is nullable, unlike the other fields.
 */
namespace Contracts.Dto.Environments;

public class SetEnvironmentCustomDomainRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string? CustomDomain { get; set; }
}
