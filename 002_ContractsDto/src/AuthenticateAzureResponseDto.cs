/*
 * Messages of the Azure sign-in exchange: a response listing subscriptions both flat and grouped
 * by tenant, the OAuth callback request, and a request to ensure access.
 */
namespace Contracts.Dto;

public class AuthenticateAzureResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<SubscriptionDto> Subscriptions { get; set; } = new();
    public List<TenantSubscriptionsDto> TenantSubscriptions { get; set; } = new();
}

public class AzureOAuthCallbackRequestDto
{
    public string CallbackUrl { get; set; } = string.Empty;
    public string? RequiredSubscriptionId { get; set; }
}

public class EnsureAzureAccessRequestDto
{
    public string? TenantId { get; set; }
    public string? RequiredSubscriptionId { get; set; }
}
