/*
 * Holds a thread's Guid id, its summary text and its last update time.
 */
using System;

namespace Contracts.Dto.Chat;

public class ThreadSummaryDto
{
    public Guid ThreadId { get; set; }
    public string SummaryMessage { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
}
