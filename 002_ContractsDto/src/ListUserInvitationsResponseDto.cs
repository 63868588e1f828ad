/*
 * Wraps invitations as an enumerable sequence that starts as an empty collection.
 */
namespace Contracts.Dto;

public class ListUserInvitationsResponseDto
{
    public IEnumerable<InvitationDto> Invitations { get; set; } = [];
}
