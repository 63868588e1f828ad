/*
 * Records the processing of one Stripe subscription event. It links the event, subscription and
 * invoice ids to a workspace, project and environment name, and keeps a success flag, an attempt
 * count and failure details.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Contracts.Domain.Database;
public sealed class ProcessedStripeSubscriptionEvent : BaseEntity
{
    public string StripeEventId { get; set; } = string.Empty;
    public string StripeEventType { get; set; } = string.Empty;
    public string StripeSubscriptionId { get; set; } = string.Empty;
    public string StripeInvoiceId { get; set; } = string.Empty;
    public Guid WorkspaceId { get; set; }
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int AttemptCount { get; set; }
    /// <summary>
    /// Defaults to the moment the object is constructed, not the moment it is saved.
    /// </summary>
    public DateTimeOffset LastAttemptUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ProcessedAtUtc { get; set; }
    public string FailureReason { get; set; }
    public DateTimeOffset? LastFailureUtc { get; set; }
}
