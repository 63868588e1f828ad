/*
 * Turns a C# type name into a TypeScript type by peeling layers in a fixed order: a trailing ?,
 * array brackets, then a generic whose arguments are mapped recursively, with plain names looked
 * up in Simple or kept as their short name. ExtractBaseTypesForImport uses the same tables and
 * ShortName to drop built-ins and wrappers, so adding a name to a table changes both the mapping
 * and the import list.
 */
using System.Text.RegularExpressions;

namespace App.Local.Utilities;

/// <summary>
/// Maps C# type names as Roslyn displays them (e.g. "List&lt;FooDto&gt;?", "Dictionary&lt;string, int&gt;")
/// to TypeScript types for the generated front-end API files.
/// </summary>
public static class TypeScriptTypeMapper
{
    private static readonly Dictionary<string, string> Simple = new(StringComparer.Ordinal)
    {
        ["string"] = "string", ["char"] = "string", ["Guid"] = "string", ["DateTime"] = "string", ["DateTimeOffset"] = "string",
        ["DateOnly"] = "string", ["TimeOnly"] = "string", ["TimeSpan"] = "string", ["Uri"] = "string",
        ["int"] = "number", ["long"] = "number", ["short"] = "number", ["byte"] = "number", ["sbyte"] = "number", ["uint"] = "number",
        ["ulong"] = "number", ["ushort"] = "number", ["float"] = "number", ["double"] = "number", ["decimal"] = "number",
        ["bool"] = "boolean", ["object"] = "any", ["dynamic"] = "any", ["JsonElement"] = "any", ["JsonNode"] = "any", ["JsonObject"] = "any",
        ["void"] = "void", ["Task"] = "void", ["IFormFile"] = "File",
    };

    private static readonly HashSet<string> ListTypes = new(StringComparer.Ordinal)
    {
        "List", "IList", "IEnumerable", "ICollection", "IReadOnlyList", "IReadOnlyCollection", "HashSet", "ISet", "IAsyncEnumerable", "Collection"
    };

    private static readonly HashSet<string> DictionaryTypes = new(StringComparer.Ordinal)
    {
        "Dictionary", "IDictionary", "IReadOnlyDictionary", "ConcurrentDictionary", "SortedDictionary"
    };

    public static string MapCSharpTypeToTsType(string csType)
    {
        var t = (csType ?? string.Empty).Trim();
        if (t.Length == 0) return "any";
        // The ? test comes first, so "int[]?" gives "number[] | null", while "int?[]" reaches the
        // array branch and gives "(number | null)[]".
        if (t.EndsWith("?")) return MapCSharpTypeToTsType(t[..^1]) + " | null";
        if (t == "byte[]") return "string"; // System.Text.Json writes byte arrays as base64 text
        if (t.EndsWith("[]")) return Wrap(MapCSharpTypeToTsType(t[..^2])) + "[]";

        var lt = t.IndexOf('<');
        var name = ShortName(lt < 0 ? t : t[..lt]);
        // With no '<', or no closing '>' at the end, only the text before any '<' is used:
        // "System.Guid" gives "string" and "My.FooDto" gives "FooDto".
        if (lt < 0 || !t.EndsWith(">")) return Simple.TryGetValue(name, out var simple) ? simple : name;

        // The arguments are split at top-level commas, so "Dictionary<string, List<int>>" yields
        // "string" and "number[]", and the result is "Record<string, number[]>".
        var args = SplitTypeArguments(t[(lt + 1)..^1]).Select(MapCSharpTypeToTsType).ToList();
        if (name == "Nullable" && args.Count == 1) return args[0] + " | null";
        if ((name == "Task" || name == "ValueTask") && args.Count == 1) return args[0];
        if (ListTypes.Contains(name) && args.Count == 1) return Wrap(args[0]) + "[]";
        if (DictionaryTypes.Contains(name) && args.Count == 2) return $"Record<{args[0]}, {args[1]}>";
        // Other generics, and known ones with an unexpected argument count, keep their short name,
        // e.g. "KeyValuePair<string, int>" gives "KeyValuePair<string, number>".
        return $"{name}<{string.Join(", ", args)}>";
    }

    /// <summary>
    /// Names inside a C# type that the generated file imports from AppDtos: every type name that is
    /// not a built-in, collection or wrapper, e.g. "Dictionary&lt;string, List&lt;FooDto&gt;&gt;" gives FooDto.
    /// </summary>
    public static IEnumerable<string> ExtractBaseTypesForImport(string csType)
    {
        // Each run of identifier characters, dots included, is a candidate before filtering.
        return Regex.Matches(csType ?? string.Empty, @"[A-Za-z_][A-Za-z0-9_.]*")
            .Select(m => ShortName(m.Value))
            .Where(n => !Simple.ContainsKey(n) && !ListTypes.Contains(n) && !DictionaryTypes.Contains(n)
                && n != "Nullable" && n != "ValueTask" && n != "any")
            .Distinct(StringComparer.Ordinal);
    }

    private static string ShortName(string name)
    {
        var n = name.Trim();
        if (n.StartsWith("global::", StringComparison.Ordinal)) n = n["global::".Length..];
        var dot = n.LastIndexOf('.');
        return dot >= 0 ? n[(dot + 1)..] : n;
    }

    /// <summary>
    /// The parentheses keep a union whole before "[]" is added, since "number | null[]" would make
    /// only null an array.
    /// </summary>
    private static string Wrap(string tsType) => tsType.Contains(' ') ? $"({tsType})" : tsType;

    private static List<string> SplitTypeArguments(string s)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (var i = 0; i < s.Length; i++)
        {
            // depth counts unclosed '<', so commas inside nested generics stay in their argument;
            // the leading space each later part keeps is trimmed by the recursive call.
            if (s[i] == '<') depth++;
            else if (s[i] == '>') depth--;
            else if (s[i] == ',' && depth == 0)
            {
                parts.Add(s[start..i]);
                start = i + 1;
            }
        }

        // The text after the last top-level comma is the final argument; empty input still gives
        // one empty part, which maps to "any".
        parts.Add(s[start..]);
        return parts;
    }
}
