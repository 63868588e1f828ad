/*
 * Names a thread plus optional model, reasoning effort and verbosity overrides, each nullable.
 */
namespace Contracts.Dto.Chat.Runner;

public class RetryAndRunRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public string? Model { get; set; }
    public string? ReasoningEffort { get; set; }
    public string? Verbosity { get; set; }
}
