using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Request to invite a user to a workspace via email
/// </summary>
public class InviteUserToWorkspaceRequestDto
{
    /// <summary>
    /// The workspace the invitee will join.
    /// </summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>
    /// Email address of the user to invite
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Role to assign when the invitation is accepted (defaults to Member)
    /// </summary>
    public WorkspaceRole Role { get; set; } = WorkspaceRole.Member;

    /// <summary>
    /// External URL the accepted invite should link to.
    /// </summary>
    public string RedirectUrl { get; set; } = string.Empty;
}
