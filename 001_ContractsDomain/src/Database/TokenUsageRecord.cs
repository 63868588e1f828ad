using System;
using Contracts.Domain.Logic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

/// <summary>
/// One LLM call's token counts, attributed to a user and, when known, a project and workspace.
/// </summary>
public class TokenUsageRecord : BaseEntity
{
	// The user the LLM call was performed on behalf of.
	public Guid UserId { get; set; }
	
	// The project the LLM call relates to, if any.
	public Guid? ProjectId { get; set; }

    // The workspace the LLM call was performed under, if known.
    public Guid? WorkspaceId { get; set; }
	
	/// <summary>
	/// The name of the model used for the LLM call.
	/// </summary>
	public string ModelName { get; set; } = string.Empty;

	public long InputTokens { get; set; }

	public long OutputTokens { get; set; }

	public long ReasoningTokens { get; set; }

	public long CachedTokens { get; set; }

	public long EstimatedCacheWriteTokens { get; set; }

	/// <summary>
	/// No default, so an unset value is DateTime.MinValue.
	/// </summary>
	public DateTime CreatedUtc { get; set; }

	public bool IsBalanced { get; set; }
}
