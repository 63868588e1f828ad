namespace Contracts.Dto;

public class ReadFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
    /// <summary>
    /// One-based; null reads from the first line, and a null EndLine reads to the end.
    /// </summary>
    public long? StartLine { get; set; }
    public long? EndLine { get; set; }
    public bool IncludeLineNumber { get; set; }
}

public class ReadFilesRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public List<ReadFileRequestDto> Requests { get; set; } = new();
}

public class ReadFilesResponseDto
{
    public List<FileContentDto> Results { get; set; } = new();
}
