/*
 * Describes one class read from C# source: its name, namespace, file, raw text and modifiers, with
 * the properties and methods found in it. Both lists start empty, so they are not null unless
 * reassigned.
 */
namespace Contracts.Domain.Logic.CSharp;

public class CSharpClass
{
    public string Name { get; set; } = string.Empty;
    public string Namespace { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public AccessibilityEnum Accessibility { get; set; }
    public bool IsAbstract { get; set; }
    public bool IsPartial { get; set; }
    public bool ImplementsIManagerService { get; set; }
    public List<CSharpProperty> Properties { get; set; } = new();
    public List<CSharpMethod> Methods { get; set; } = new();
    /// <summary>
    /// The class's leading XML documentation comment, null when it has none.
    /// </summary>
    public string? DocumentationXml { get; set; }
}
