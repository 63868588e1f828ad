/*
 * Carries an optional tenant id in and an auth URL string, empty by default, out.
 */
namespace Contracts.Dto;

public class GetAzureAuthUrlForTenantRequestDto
{
    public string? TenantId { get; set; }
}

public class GetAzureAuthUrlResponseDto
{
    public string Url { get; set; } = string.Empty;
}
