/*
 * Hire request entity linking a workspace, project and user. It records the customer currency with
 * an exchange-rate snapshot and who set it, a request number and status, and three separate
 * approval records (customer, internal, ZensaVex), each with time and actor. It also carries the
 * payout schedule, responsibility assignments with their audit list, free-text notes, assigned
 * customers and contractors, workflow ids, per-work-unit pricing defaults and billing details.
 * Every list starts empty.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Database.PayoutConfiguration;

namespace Contracts.Domain.Database;

/// <summary>
/// One customer attached to a hire request; UserId and Email are always present, while the assigner
/// fields may stay null.
/// </summary>
public class AssignedCustomerEntry
{
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public DateTime AssignedAtUtc { get; set; }
    public string? AssignedByAuthId { get; set; }
    public string? AssignedByEmail { get; set; }
}

public class ZensaVexHireRequest : BaseEntity
{
    public Guid WorkspaceId { get; set; }
    public Guid ProjectId { get; set; }
    public CustomerCurrencyCode CustomerCurrencyCode { get; set; }
    public DateTime? CustomerCurrencySetAtUtc { get; set; }
    public string? CustomerCurrencySetByAuthId { get; set; }
    public string? CustomerCurrencySetByEmail { get; set; }
    /// <summary>
    /// Defaults to 1.0, an identity rate, until a snapshot value is assigned.
    /// </summary>
    public decimal CustomerExchangeRateSnapshot { get; set; } = 1.0m;
    public decimal AppliedBasePricePerWorkUnit { get; set; }
    public Guid UserId { get; set; }
    public int RequestNumber { get; set; }
    public DateTime CreatedUtc { get; set; }
    public ZensaVexHireRequestStatus Status { get; set; }
    public DateTime? CustomerDecidedAtUtc { get; set; }
    public string? CustomerDecidedByAuthId { get; set; }
    public string? CustomerDecidedByEmail { get; set; }
    /// <summary>
    /// Nullable, so besides true and false it can remain null when nothing has been assigned.
    /// </summary>
    public bool? CustomerDecisionApproved { get; set; }
    public DateTime? InternalApprovedAtUtc { get; set; }
    public string? InternalApprovedByAuthId { get; set; }
    public string? InternalApprovedByEmail { get; set; }
    public DateTime? ZensaVexApprovedAtUtc { get; set; }
    public string? ZensaVexApprovedByAuthId { get; set; }
    public string? ZensaVexApprovedByEmail { get; set; }
    public List<ResponsibilityPayoutRule> AppliedPayoutSchedule { get; set; } = new();
    /// <summary>
    /// A single contractor id, held apart from the AssignedContractorIds list; nothing in this
    /// class keeps the two in step.
    /// </summary>
    public Guid? AssignedContractorId { get; set; }
    public List<ResponsibilityAssignment> ResponsibilityAssignments { get; set; } = new();
    public List<ResponsibilityAssignmentAuditEntry> ResponsibilityAssignmentAudit { get; set; } = new();
    public string? CheckInNotes { get; set; }
    public string? FutureWorkNotes { get; set; }
    public string? OtherNotes { get; set; }
    public string? BillingNotes { get; set; }
    public string? NextMeetingNotes { get; set; }
    public List<AssignedCustomerEntry> AssignedCustomers { get; set; } = new();
    public List<Guid> WorkflowIds { get; set; } = new();
    /// <summary>
    /// Defaults are 500 per work unit for the customer and 200 for the contractor, so with both
    /// defaults a unit leaves 500 - 200 = 300.
    /// </summary>
    public decimal CustomerWorkUnitPriceDefault { get; set; } = 500m;
    public decimal ContractorWorkUnitPayoutDefault { get; set; } = 200m;
    public HireRequestBillingDetails BillingDetails { get; set; } = new();
    public List<Guid> AssignedContractorIds { get; set; } = new();
}
