namespace Contracts.Dto;

public class SubscriptionDto
{
    public string SubscriptionId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public class AzureTenantDto
{
    public string TenantId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DefaultDomain { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string TenantCategory { get; set; } = string.Empty;
}

/// <summary>
/// The subscriptions of one tenant; ErrorMessage is set when they could not be read.
/// </summary>
public class TenantSubscriptionsDto
{
    public AzureTenantDto Tenant { get; set; } = new();
    public List<SubscriptionDto> Subscriptions { get; set; } = new();
    public string? ErrorMessage { get; set; }
}
