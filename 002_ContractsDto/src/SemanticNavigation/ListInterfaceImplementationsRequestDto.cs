namespace Contracts.Dto.SemanticNavigation;

public class ListInterfaceImplementationsRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? Name { get; set; }
}

public class ListInterfaceImplementationsResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? OutputText { get; set; }
    public List<SemanticCodeBlockDto> Blocks { get; set; } = new();
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
}
