/*
 * One enum read from C# source, its member names kept as plain strings in a list that starts
 * empty.
 */
namespace Contracts.Domain.Logic.CSharp;

public class CSharpEnum
{
    public string Name { get; set; } = string.Empty;
    public string Namespace { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public List<string> Members { get; set; } = new();
}
