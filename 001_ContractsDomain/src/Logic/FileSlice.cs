/*
 * A slice of file content with its line range, total line count, truncation flag and optional
 * message.
 */
namespace Contracts.Domain.Logic;

public class FileSlice
{
    public string Content { get; set; } = string.Empty;
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public int TotalLines { get; set; }
    public bool IsTruncated { get; set; }
    public string? Message { get; set; }
}
