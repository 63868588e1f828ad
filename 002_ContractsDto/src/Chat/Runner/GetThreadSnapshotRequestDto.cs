/*
 * Names the thread whose snapshot is requested; the id defaults to empty.
 */
namespace Contracts.Dto.Chat.Runner;

public class GetThreadSnapshotRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
}
