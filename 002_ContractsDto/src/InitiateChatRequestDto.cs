/*
 * Request to start a chat for a project, with an optional task, directory tree and variant. The
 * agent type is read and written by its name.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class InitiateChatRequestDto
{
    public DirectoryNodeDto? Directory { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AgentType AgentType { get; set; }

    public Guid ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public string? AgentVariant { get; set; }
}
