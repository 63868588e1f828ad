namespace Contracts.Domain.Database;

/// <summary>
/// Fields are init-only, so an entry cannot be changed once it is created.
/// </summary>
public class InternalLogEntry  : BaseEntity
{
    //
    // Time when the log entry was created (UTC).
    //
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    //
    // Serialized payload (JSON, text, etc.). Nullable if the log has no payload.
    //
    public string? PayloadJson { get; init; }

    //
    // Captured call stack at the log site (may be null if not collected).
    //
    public string? CallStack { get; init; }
}
