/*
 * Describes one workspace invitation: workspace, invitee email, role, status, creation time and
 * inviter name. Its strings are empty rather than null by default.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class InvitationDto
{
    public Guid InvitationId { get; set; }
    public Guid WorkspaceId { get; set; }
    public string WorkspaceName { get; set; } = string.Empty;
    public string InviteeEmail { get; set; } = string.Empty;
    public WorkspaceRole Role { get; set; }
    public InvitationStatus Status { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string InvitedByName { get; set; } = string.Empty;
}
