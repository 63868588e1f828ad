namespace Contracts.Domain.Logic;

/// <summary>
/// Outcome of a best-effort external resource deletion call (e.g. Supabase project).
/// NotFound is treated as success by callers — we want idempotent cleanup.
/// </summary>
public sealed record ExternalDeleteResult(bool Success, bool NotFound, string? ErrorMessage)
{
    /// <summary>
    /// Success is true even when the resource was not found, which keeps repeated cleanup calls
    /// harmless.
    /// </summary>
    public static ExternalDeleteResult Ok(bool notFound = false) =>
        new(Success: true, NotFound: notFound, ErrorMessage: null);

    /// <summary>
    /// A failure is never also marked NotFound.
    /// </summary>
    public static ExternalDeleteResult Fail(string message) =>
        new(Success: false, NotFound: false, ErrorMessage: message);
}
