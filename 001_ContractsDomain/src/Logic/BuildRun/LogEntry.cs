/*
 * CLI log line with level and message, timestamped in UTC at construction.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.BuildRun;

public class LogEntry : CliOutputEntry
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public LogLevel Level { get; set; }
    public string Message { get; set; } = string.Empty;
}
