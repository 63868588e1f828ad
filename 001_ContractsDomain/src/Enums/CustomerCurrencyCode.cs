namespace Contracts.Domain.Enums;

/// <summary>
/// ISO-like currency codes supported for customer billing profiles.
/// </summary>
public enum CustomerCurrencyCode
{
    /// <summary>
    /// Explicit numbers keep stored values stable when members are reordered; add new currencies
    /// with new numbers.
    /// </summary>
    USD = 0,
    GBP = 1,
    EUR = 2,
    MXN = 3,
    JPY = 4
}
