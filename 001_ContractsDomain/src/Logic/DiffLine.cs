using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

/// <summary>
/// One line of a diff together with its operation; both values are read-only after construction.
/// </summary>
public class DiffLine
{
    public DiffLine(DiffOperation operation, string content)
    {
        Operation = operation;
        Content = content;
    }

    /// <summary>
    ///     The type of diff operation for this line.
    /// </summary>
    public DiffOperation Operation { get; }

    /// <summary>
    ///     The content of the line.
    /// </summary>
    public string Content { get; }
}
