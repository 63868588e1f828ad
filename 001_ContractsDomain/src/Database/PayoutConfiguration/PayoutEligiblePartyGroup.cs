/*
 * Groups a payout can go to; their values are pinned explicitly at 0, 1 and 2.
 */
namespace Contracts.Domain.Database.PayoutConfiguration;

public enum PayoutEligiblePartyGroup
{
    InternalTeam = 0,
    ZensaVex = 1,
    Unassigned = 2
}
