using System.Collections.Generic;
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

/// <summary>
/// The same shape is used for classes and interfaces, holding both the parsed members and the raw
/// source text.
/// </summary>
public class Class
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stored in JSON as the member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Visibility Visibility { get; set; }

    public List<Method> Methods { get; set; } = [];
    public List<Property> Properties { get; set; } = [];

    /// <summary>
    /// The full source of the type, kept alongside the parsed members.
    /// </summary>
    public string OriginalText { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}

public class Method
{
    public string Name { get; set; } = string.Empty;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Visibility Visibility { get; set; }

    public string ReturnType { get; set; } = string.Empty;

    public List<Parameter> Parameters { get; set; } = [];

    /// <summary>
    /// The original source text of this method's body.
    /// Filled by parser when needed.
    /// </summary>
    public string BodyText { get; set; } = string.Empty;
}

public class Property
{
    public string Name { get; set; } = string.Empty;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Visibility Visibility { get; set; }

    public string Type { get; set; } = string.Empty;
    public bool HasGetter { get; set; }
    public bool HasSetter { get; set; }

    /// <summary>
    /// Raw accessor source text; an empty string means it was not captured.
    /// </summary>
    public string BodyText { get; set; } = string.Empty;
}

public class Parameter
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Check this flag before reading DefaultValue, because an empty DefaultValue is also what a
    /// parameter with no default holds.
    /// </summary>
    public bool HasDefaultValue { get; set; }
    public string DefaultValue { get; set; } = string.Empty;
}

public abstract class FrontEndFile
{
    /// <summary>
    /// The exported name or const name that owns this file.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The original source text of this file.
    /// </summary>
    public string SourceText { get; set; } = string.Empty;

    /// <summary>
    /// Summary of this file, used for analysis and generation.
    /// </summary>
    public string Summary { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;
}

/// <summary>
/// These three subclasses add no members; the type alone tells a view, a component and a store
/// apart.
/// </summary>
public class View : FrontEndFile;

public class Component : FrontEndFile;

public class Store : FrontEndFile;
