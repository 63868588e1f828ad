namespace Contracts.Domain.Logic;

/// <summary>
/// Result of creating a Stripe Payment Intent.
/// </summary>
public class PaymentIntentResult
{
    /// <summary>
    /// Payment Intent ID (starts with pi_)
    /// </summary>
    public string? PaymentIntentId { get; set; }
    
    /// <summary>
    /// Client secret for Stripe.js Payment Element
    /// </summary>
    public string? ClientSecret { get; set; }
    
    /// <summary>
    /// Error message if creation failed
    /// </summary>
    public string? Error { get; set; }
}
