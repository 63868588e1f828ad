/*
 * One method read from C# source: its name, accessibility, return type as text, raw source and its
 * parameters, which start as an empty list.
 */
namespace Contracts.Domain.Logic.CSharp;

public class CSharpMethod
{
    public string Name { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public string ReturnType { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public List<CSharpParameter> Parameters { get; set; } = new();
}
