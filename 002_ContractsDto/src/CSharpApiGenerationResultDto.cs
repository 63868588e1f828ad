namespace Contracts.Dto;

/// <summary>
/// Result of regenerating the TypeScript client files from C# sources.
/// </summary>
public class CSharpApiGenerationResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<string> ChangedFiles { get; set; } = new();
}
