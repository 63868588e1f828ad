namespace Contracts.Dto.SemanticNavigation;

/// <summary>
/// One block of source code found by a semantic query, with its one-based line range.
/// </summary>
public class SemanticCodeBlockDto
{
    public string Kind { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public string Text { get; set; } = string.Empty;
}
