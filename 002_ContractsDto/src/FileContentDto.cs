/*
 * Contents of one file or a line range of it, with its total line count and flags for truncation
 * and whether the file exists.
 */
namespace Contracts.Dto;

public class FileContentDto
{
    public string Name { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
    public string? Content { get; set; }
    public int? StartLine { get; set; }
    public int? EndLine { get; set; }
    public int TotalLineCount { get; set; }
    public bool IsTruncated { get; set; }
    public bool FileExists { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
}
