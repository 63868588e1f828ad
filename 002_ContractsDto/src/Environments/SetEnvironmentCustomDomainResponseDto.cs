/*
 * Reports a custom domain change: success, message, primary domain, DNS verification flag, and DNS
 * records that default to empty.
 */
namespace Contracts.Dto.Environments;

public class SetEnvironmentCustomDomainResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? PrimaryCustomDomain { get; set; }
    public bool CustomDomainDnsVerified { get; set; }
    public List<CustomDomainDnsRecordDto> CustomDomainDnsRecords { get; set; } = [];
}
