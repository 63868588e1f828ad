/*
 * One property read from C# source, with its type as text, whether it has get and set accessors,
 * and its raw source.
 */
namespace Contracts.Domain.Logic.CSharp;

public class CSharpProperty
{
    public string Name { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public string Type { get; set; } = string.Empty;
    public bool HasGetter { get; set; }
    public bool HasSetter { get; set; }
    public string RawText { get; set; } = string.Empty;
}
