namespace Contracts.Domain.Logic;

/// <summary>
/// Result of creating an embedded Stripe Checkout Session.
/// </summary>
public class CheckoutSessionResult
{
    /// <summary>
    /// Stripe Checkout Session ID (starts with cs_).
    /// </summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// Session URL.
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// Error message if session creation failed.
    /// </summary>
    public string? Error { get; set; }
}
