/*
 * Billing state for one cloud environment: Stripe subscription and item ids, tier, status text, a
 * past-due invoice id, grace-period start and end, email-sent timestamps, and two flags.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

public sealed class ZensaVexCloudEnvironmentBillingMetadata
{
    public string? StripeSubscriptionId { get; set; }
    public string? StripeSubscriptionItemId { get; set; }
    /// <summary>
    /// Nullable, so an environment with no tier assigned reads null.
    /// </summary>
    public ZensaVexCloudTier? Tier { get; set; }
    public string? SubscriptionStatus { get; set; }
    public string? PastDueInvoiceId { get; set; }
    public DateTimeOffset? GracePeriodStartUtc { get; set; }
    public DateTimeOffset? GracePeriodEndUtc { get; set; }
    public DateTimeOffset? LastReminderEmailSentUtc { get; set; }
    public DateTimeOffset? EnvironmentRemovedEmailSentUtc { get; set; }
    /// <summary>
    /// Both flags default to false.
    /// </summary>
    public bool BillingDisabled { get; set; }
    public bool MarkedForDestruction { get; set; }
}
