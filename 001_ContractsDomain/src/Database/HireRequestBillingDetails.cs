namespace Contracts.Domain.Database;

/// <summary>
/// Billing details of a hire request.
/// </summary>
public class HireRequestBillingDetails
{
}
