namespace Contracts.Dto.Environments;

/// <summary>
/// A DNS record a custom domain needs.
/// </summary>
public class CustomDomainDnsRecordDto
{
}
