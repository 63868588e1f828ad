/*
 * Card summary; expiry month and year default to zero, and IsValid plus nullable Error report
 * validity.
 */
namespace Contracts.Dto;

public class PaymentMethodSummaryDto
{
    public string? PaymentMethodId { get; set; }
    public string? Brand { get; set; }
    public string? Last4 { get; set; }
    public int ExpMonth { get; set; }
    public int ExpYear { get; set; }
    public string? CardholderName { get; set; }
    public bool IsValid { get; set; }
    public string? Error { get; set; }
}
