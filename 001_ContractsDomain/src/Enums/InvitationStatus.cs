/*
 * Invitation states; Pending is zero, the default for a new value.
 */
namespace Contracts.Domain.Enums;

public enum InvitationStatus
{
    Pending,
    Accepted,
    Declined,
    Cancelled
}
