/*
 * Review comment by a user, optionally tied to a file and stamped with UTC time at creation; the
 * resolution fields record who resolved it, when, and at which commit SHA.
 */
using System;

namespace Contracts.Domain.Logic;

public class TaskReviewComment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserId { get; set; }
    public string Content { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public bool IsResolved { get; set; }
    public string ResolvedByUserId { get; set; }
    public DateTime? ResolvedTimestamp { get; set; }
    public string ResolvedCommitSha { get; set; }
}
