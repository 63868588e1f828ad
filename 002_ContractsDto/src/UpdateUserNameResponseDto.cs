/*
 * Result of a name update: a success flag and a message string that defaults to empty.
 */
namespace Contracts.Dto;

public class UpdateUserNameResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
