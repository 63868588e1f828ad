/*
 * Archived token counts for one model and user, optionally scoped to a project and workspace.
 * Counts are 64-bit, and CreatedUtc and ArchivedUtc have no default values.
 */
namespace Contracts.Domain.Database;

public class HistoricalTokenUsageRecord : BaseEntity
{
    public string ModelName { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? WorkspaceId { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long ReasoningTokens { get; set; }
    public long CachedTokens { get; set; }
    public long EstimatedCacheWriteTokens { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ArchivedUtc { get; set; }
}
