/*
 * Names a thread and, by Guid, the client message to roll back.
 */
using System;

namespace Contracts.Dto.Chat.Runner;

public class RollbackHumanMessageRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public Guid ClientMessageId { get; set; }
}
