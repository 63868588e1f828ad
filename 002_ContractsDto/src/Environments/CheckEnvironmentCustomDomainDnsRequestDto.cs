/*
 * Names the project and environment whose custom domain DNS is checked.
 */
namespace Contracts.Dto.Environments;

public class CheckEnvironmentCustomDomainDnsRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
