namespace Contracts.Dto.Chat.Runner;

/// <summary>
/// A sub-agent handoff started from a thread.
/// </summary>
public class SubAgentHandoffDto
{
}
