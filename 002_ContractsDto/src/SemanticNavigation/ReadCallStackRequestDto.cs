namespace Contracts.Dto.SemanticNavigation;

public class ReadCallStackRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string MethodName { get; set; } = string.Empty;
    /// <summary>
    /// Picks one overload; null takes the method by name alone.
    /// </summary>
    public string? MethodSignature { get; set; }
}

public class ReadCallStackResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
    public List<SemanticCodeBlockDto> Blocks { get; set; } = new();
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
}
