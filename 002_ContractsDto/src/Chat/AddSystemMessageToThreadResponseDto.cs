/*
 * Reports whether adding a system message to a thread succeeded, with an optional error.
 */
namespace Contracts.Dto.Chat;

public class AddSystemMessageToThreadResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
