/*
 * Groups the settings for an Azure web app request. Every field starts as an empty string rather
 * than null, so unset values read as blank.
 */
using System.Text.Json.Serialization;

namespace Contracts.Domain.Logic;

public class AzureWebAppRequest
{
    public string SubscriptionId { get; set; } = string.Empty;
    public string ResourceGroupName { get; set; } = string.Empty;
    public string AppServiceName { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string AppServicePlanId { get; set; } = string.Empty;
    public string CorsAllowedOrigin { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
}
