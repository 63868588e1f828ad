/*
 * One runtime log line with a UTC timestamp, a cursor, a message, and a level that defaults to
 * Info.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

public class ZensaVexCloudRuntimeLogEntryDto
{
    public DateTime TimestampUtc { get; set; }
    public string Cursor { get; set; } = string.Empty;
    public LogLevel Level { get; set; } = LogLevel.Info;
    public string Message { get; set; } = string.Empty;
}
