/*
 * Quote progress for a version; None is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum VersionQuoteState
{
    None,
    WaitingForQuote,
    QuoteCompleted
}
