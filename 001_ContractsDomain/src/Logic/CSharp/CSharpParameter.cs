namespace Contracts.Domain.Logic.CSharp;

public class CSharpParameter
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool HasDefaultValue { get; set; }
    /// <summary>
    /// The default value's source text; empty when the parameter has no default.
    /// </summary>
    public string DefaultValue { get; set; } = string.Empty;
}
