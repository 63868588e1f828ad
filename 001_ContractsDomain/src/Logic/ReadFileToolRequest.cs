namespace Contracts.Domain.Logic;

public class ReadFileToolRequest
{
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// 1-based. `null` means from the beginning.
    /// </summary>
    public int? StartLine { get; set; }
    /// <summary>
    /// 1-based inclusive. `null` means to the end.
    /// </summary>
    public int? EndLine { get; set; }
    /// <summary>
    /// Null means the caller did not choose.
    /// </summary>
    public bool? IncludeLineNumber { get; set; }
}
