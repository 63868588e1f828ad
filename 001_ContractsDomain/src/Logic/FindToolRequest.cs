/*
 * A find query, optionally limited to one file path.
 */
namespace Contracts.Domain.Logic;

public class FindToolRequest
{
    public string Query { get; set; } = string.Empty;
    public string? FilePath { get; set; }
}
