namespace Contracts.Domain.Database.PayoutConfiguration;

/// <summary>
/// One rule of the payout schedule applied to a hire request.
/// </summary>
public class ResponsibilityPayoutRule
{
}
