/*
 * Stores a pruned copy of a chat thread's tool-call data, linked to the uncompressed thread by id,
 * with each pruned tool call held as a PrunedToolCallArtifact.
 */
using Contracts.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Database.ChatCompression;

public class PrunedChatThread : BaseEntity
{
	public Guid UncompressedThreadId { get; set; }
	public Guid? LastSeenMessageId { get; set; }
	/// <summary>
	/// Keyed by message id, so each message holds at most one artifact; the artifact repeats that
	/// id in MessageId.
	/// </summary>
	public Dictionary<Guid, PrunedToolCallArtifact> ToolCallsByMessageId { get; set; } = new();
	public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class PrunedToolCallArtifact
{
	public Guid MessageId { get; set; }
	public ToolType ToolType { get; set; }
    public string PrunedResponse { get; set; }
    public string PrunedProviderArgumentsJson { get; set; }
}
