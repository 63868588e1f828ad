namespace Contracts.Dto.SemanticNavigation;

public class GetReferencesRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    /// <summary>
    /// Null asks for references to the class itself.
    /// </summary>
    public string? MemberName { get; set; }
}

public class GetReferencesResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? OutputText { get; set; }
    public List<SemanticCodeBlockDto> Blocks { get; set; } = new();
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
}
