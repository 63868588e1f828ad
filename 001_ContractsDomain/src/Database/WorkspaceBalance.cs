using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Contracts.Domain.Database;

/// <summary>
/// Prepaid balance for one workspace.
/// </summary>
public class WorkspaceBalance : BaseEntity
{
    public Guid WorkspaceId { get; set; }

    // True while this is the workspace's free-trial balance.
    public bool IsFreeTrialBalance { get; set; }

    // When the most recent payment was recorded and the processed event it came from.
    public DateTime LastPaymentUtc { get; set; } = DateTime.MinValue;
    public Guid? LastPaymentProcessedStripeEventId { get; set; }

    // The ProcessedStripeEvent ids of all payments recorded against this balance.
    public System.Collections.Generic.List<Guid> PaymentProcessedStripeEventIds { get; set; } = new();

    /// <summary>
    /// Decimal, unlike the integer recharge settings below.
    /// </summary>
    public decimal CurrentBalance { get; set; }

    public bool RechargeEnabled { get; set; }

    public int RechargeUpTo { get; set; }

    public int RechargeThreshold { get; set; }

    /// <summary>
    /// Null until a billing customer is attached.
    /// </summary>
    public string BillingCustomerId { get; set; }

    public string PaymentMethodId { get; set; }
}
