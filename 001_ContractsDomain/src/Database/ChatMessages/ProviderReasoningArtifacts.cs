/*
 * Holds a provider's reasoning output: an item id, encrypted content, and a summary list of typed
 * text items that starts empty.
 */
using System.Collections.Generic;

namespace Contracts.Domain.Database.ChatMessages;

public class ProviderReasoningArtifacts
{
	public string ReasoningItemId { get; set; }
	public string ProviderEncryptedContent { get; set; }
	public List<ProviderReasoningSummaryItem> Summary { get; set; } = new();
}

public class ProviderReasoningSummaryItem
{
	public string Type { get; set; }
	public string Text { get; set; }
}
