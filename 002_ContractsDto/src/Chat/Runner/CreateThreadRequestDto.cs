/*
 * Asks for a new thread of one agent type; project, workspace, directory, task and variant are
 * optional and may be null.
 */
using Contracts.Domain.Enums;
using System;

namespace Contracts.Dto.Chat.Runner;

public class CreateThreadRequestDto
{
    public Guid? ProjectId { get; set; }
    public Guid? WorkspaceId { get; set; }
    public AgentType AgentType { get; set; }
    public DirectoryNodeDto? Directory { get; set; }
    public Guid? TaskId { get; set; }
    public string? AgentVariant { get; set; }
}
