using Contracts.Domain.Enums;

namespace Contracts.Dto.SemanticNavigation;

public class SemanticClassReadOperationRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public SemanticClassReadOperationType Operation { get; set; }
    public List<string>? ClassNames { get; set; }
    public List<string>? TargetMethods { get; set; }
}

public class SemanticClassReadOperationResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? OutputText { get; set; }
    public List<SemanticCodeBlockDto> Blocks { get; set; } = new();
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
}
