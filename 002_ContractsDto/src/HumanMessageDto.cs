/*
 * Read-only view of a human chat message that tags every instance with its class name in Type. It
 * is built either from JSON or from a stored HumanMessage.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Database.ChatMessages;

namespace Contracts.Dto;

public class HumanMessageDto
{
    public string Type { get; }
    public Guid Id { get; }
    public DateTime Timestamp { get; }
    public string Content { get; }
    public List<string> Attachments { get; set; }

    /// <summary>
    /// JSON deserialisation goes through this constructor and matches parameters to properties by
    /// name; Type is not a parameter, so it is set here.
    /// </summary>
    [JsonConstructor]
    public HumanMessageDto(
        Guid id,
        DateTime timestamp,
        string content,
        List<string> attachments)
    {
        Type = nameof(HumanMessageDto);
        Id = id;
        Timestamp = timestamp;
        Content = content;
        Attachments = attachments;
    }

    public HumanMessageDto(HumanMessage humanMessage)
    {
        Type = nameof(HumanMessageDto);
        Id = humanMessage.Id;
        Timestamp = humanMessage.Timestamp;
        Content = humanMessage.Content;
        // Copies the attachment list, so later edits to this DTO's list do not change the source
        // message's list.
        Attachments = new(humanMessage.Attachments);
    }
}
