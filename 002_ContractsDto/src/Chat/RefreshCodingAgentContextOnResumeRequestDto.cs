/*
 * Request payload holding a thread identifier, which defaults to empty rather than null, and a
 * project Guid.
 */
using System;

namespace Contracts.Dto.Chat;

public class RefreshCodingAgentContextOnResumeRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public Guid ProjectId { get; set; }
}
