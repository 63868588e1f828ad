using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Contracts.Domain.Database;

/// <summary>
/// One record per Stripe event, keyed by StripeEventId so a repeated webhook delivery can be
/// matched to the existing row instead of adding a second one. Success, AttemptCount,
/// LastAttemptUtc and LastFailureUtc describe processing attempts; ProcessedAtUtc stays null until
/// processing completes. FailureReason has no initializer, so it is null rather than empty on a new
/// record. Currency defaults to lowercase "usd".
/// </summary>
public class ProcessedStripeEvent : BaseEntity
{
    // The Stripe event id (e.g. "evt_...") — used as the idempotency key so duplicate
    // webhook deliveries for the same event can be detected.
    public string StripeEventId { get; set; } = string.Empty;

    // The workspace this event belongs to.
    public Guid WorkspaceId { get; set; }

    // The kind of payment, e.g. "charge.succeeded" or "charge.failed".
    public string PaymentType { get; set; } = string.Empty;

    // The payment method the charge used.
    public string PaymentMethodId { get; set; } = string.Empty;

    // The Stripe customer the charge belongs to.
    public string StripeCustomerId { get; set; } = string.Empty;

    // Optional. Mainly for diagnostics/traceability.
    public string SetupIntentId { get; set; } = string.Empty;

    // The payment amount in cents.
    public int AmountCents { get; set; }

    // The payment currency (e.g. USD, EUR, etc.)
    public string Currency { get; set; } = "usd";

    // The payment intent the charge belongs to.
    public string PaymentIntentId { get; set; } = string.Empty;

    // Whether processing of the event succeeded.
    public bool Success { get; set; }

    // Why processing failed, when Success is false.
    public string FailureReason { get; set; }

    // When the most recent attempt was recorded.
    public DateTimeOffset LastAttemptUtc { get; set; } = DateTimeOffset.UtcNow;

    // When the most recent failure occurred.
    public DateTimeOffset? LastFailureUtc { get; set; }

    // How many attempts have been recorded for this event.
    public int AttemptCount { get; set; }

    // When the event was processed.
    public DateTimeOffset? ProcessedAtUtc { get; set; }
}
