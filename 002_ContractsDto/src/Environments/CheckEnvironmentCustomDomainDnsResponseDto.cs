/*
 * Reports a DNS check: success, optional message, primary domain, verification flag, and DNS
 * records, which default to an empty list.
 */
namespace Contracts.Dto.Environments;

public class CheckEnvironmentCustomDomainDnsResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? PrimaryCustomDomain { get; set; }
    public bool CustomDomainDnsVerified { get; set; }
    public List<CustomDomainDnsRecordDto> CustomDomainDnsRecords { get; set; } = [];
}
