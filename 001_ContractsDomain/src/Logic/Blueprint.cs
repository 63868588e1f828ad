using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

/// <summary>
/// A high‑level contract declaration (service, plugin, or global contract),
/// with its structural shape plus a free‑text summary.
/// </summary>
public class Contract
{
    /// <summary>
    /// The kind of contract (e.g., service, plugin).
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ContractKind Kind { get; set; }

    /// <summary>
    /// The underlying class/interface description.
    /// </summary>
    public Class Class { get; set; } = default!;

    /// <summary>
    /// Human or LLM‑readable summary of the contract.
    /// </summary>
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// A manager class/interface, including its summary and structural shape.
/// </summary>
public class Manager
{
    /// <summary>
    /// The default! means Class is null until it is set. Code that reads Class.Name, such as the
    /// architecture overview, expects it to be filled in.
    /// </summary>
    public Class Class { get; set; } = default!;
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// An engine class/interface, including its summary and structural shape.
/// </summary>
public class Engine
{
    public Class Class { get; set; } = default!;
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// An accessor class/interface, including its summary and structural shape.
/// </summary>
public class Accessor
{
    public Class Class { get; set; } = default!;
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// A utility class/interface, including its summary and structural shape.
/// </summary>
public class Utility
{
    public Class Class { get; set; } = default!;
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// A C# enum definition, the enum's members, and its visibility.
/// </summary>
public class Enum
{
    /// <summary>
    /// This type is named Enum, so within this namespace the name hides System.Enum.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Stored in JSON as the member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Visibility Visibility { get; set; }

    public List<string> Members { get; set; } = [];
    public string Summary { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
