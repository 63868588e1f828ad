/*
 * Term with a fresh Guid id, an empty key, a name and a description.
 */
using System;
using System.Text;

namespace Contracts.Domain.Logic.SystemContext;

public class TermDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Renders "- Name: Description" plus a line break; for example, Name "SKU" and Description
    /// "stock code" give "- SKU: stock code" and a newline.
    /// </summary>
    public string ToReadableString()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"- {Name}: {Description}");
        return sb.ToString();
    }
}
