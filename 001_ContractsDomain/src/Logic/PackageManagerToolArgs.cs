using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Contracts.Domain.Logic;

public class PackageManagerToolArgs
{
    // For search
    public string? Query { get; set; }
    /// <summary>
    /// Every search field is nullable, so the tool can tell an omitted value from one that was
    /// given.
    /// </summary>
    public bool? IncludePrerelease { get; set; }
    public int? Page { get; set; }
    public int? PageSize { get; set; }
    public int? MaxVersionsPerPackage { get; set; }

    // For install
    public string? TargetProject { get; set; }
    /// <summary>
    /// Null when the request is a search rather than an install.
    /// </summary>
    public List<PackageIdVersionPair>? Packages { get; set; }
}

public class PackageIdVersionPair
{
    /// <summary>
    /// Both nullable; any check that they are present happens in code that uses this type.
    /// </summary>
    public string? PackageIdentifier { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// A person readable description of WHY this package is needed.
    /// </summary>
    public string Purpose { get; set; } = string.Empty;
}
