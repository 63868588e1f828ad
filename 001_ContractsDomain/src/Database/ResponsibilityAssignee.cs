/*
 * Describes who holds a responsibility: a kind, a bucket key, and an optional user id, email and
 * display name.
 */
using Contracts.Domain.Enums;
using System;

namespace Contracts.Domain.Database;

public class ResponsibilityAssignee
{
    public ResponsibilityAssigneeKind Kind { get; set; }
    public string BucketKey { get; set; }
    public Guid? UserId { get; set; }
    public string Email { get; set; }
    public string DisplayName { get; set; }
}
