/*
 * Logs one change of assignee for a named responsibility: the previous and new assignee, the UTC
 * time of the change, and who made it, by auth id and email.
 */
using System;

namespace Contracts.Domain.Database;

public class ResponsibilityAssignmentAuditEntry
{
    public string ResponsibilityName { get; set; } = string.Empty;
    public ResponsibilityAssignee FromAssignee { get; set; }
    public ResponsibilityAssignee ToAssignee { get; set; }
    public DateTime ChangedAtUtc { get; set; }
    public string ChangedByAuthId { get; set; }
    public string ChangedByEmail { get; set; }
}
