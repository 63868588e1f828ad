namespace Contracts.Domain.Logic.CSharp;

/// <summary>
/// A parsed C# source file; nested classes and enums are listed flat next to their container.
/// </summary>
public class CSharpFile
{
    public string FilePath { get; set; } = string.Empty;
    public string OriginalText { get; set; } = string.Empty;
    public List<CSharpClass> Classes { get; set; } = new();
    public List<CSharpEnum> Enums { get; set; } = new();
}
