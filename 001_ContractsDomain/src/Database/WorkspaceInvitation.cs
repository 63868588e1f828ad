/*
 * An invitation of one user to a workspace that tracks its status, the inviter, the invitee's id
 * and email, and the role. Role defaults to Member, and CreatedUtc defaults to the time of
 * construction in UTC.
 */
using Contracts.Domain.Enums;
using System;

namespace Contracts.Domain.Database;

public class WorkspaceInvitation : BaseEntity
{
    public InvitationStatus Status { get; set; }
    public Guid WorkspaceId { get; set; }
    public Guid InviteeUserId { get; set; }
    public Guid InvitedByUserId { get; set; }
    public WorkspaceRole Role { get; set; } = WorkspaceRole.Member;
    public string InviteeEmail { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
