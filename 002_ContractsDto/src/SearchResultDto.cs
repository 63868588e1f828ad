namespace Contracts.Dto;

public class SearchResultDto
{
    public string FilePath { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public string LineText { get; set; } = string.Empty;
}
