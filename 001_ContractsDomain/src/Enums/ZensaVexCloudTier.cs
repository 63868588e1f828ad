namespace Contracts.Domain.Enums;

/// <summary>
/// ZensaVex Cloud server tier.
/// </summary>
public enum ZensaVexCloudTier
{
    /// <summary>
    /// Ordered from smallest to largest, with Tiny as the default zero value.
    /// </summary>
    Tiny = 0,
    Basic = 1,
    Standard = 2,
    Premium = 3
}
