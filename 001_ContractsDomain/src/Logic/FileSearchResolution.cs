/*
 * Result of resolving a file search: an optional message and the list of matched files.
 */
using System.Collections.Generic;

namespace Contracts.Domain.Logic;

public class FileSearchResolution
{
    public string? Message { get; set; }
    public List<string> Files { get; set; } = new();
}
