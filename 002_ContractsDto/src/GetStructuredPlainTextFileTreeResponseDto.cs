/*
 * Returns a plain-text tree string, empty by default, with an optional message.
 */
namespace Contracts.Dto;

public class GetStructuredPlainTextFileTreeResponseDto
{
    public string PlainTextTree { get; set; } = string.Empty;
    public string? Message { get; set; }
}
