using Contracts.Dto.CoreContext;

namespace Contracts.Dto.Versions;

/// <summary>
/// DTO for reading a version-scoped snapshot of the SystemContext.
/// </summary>
public class VersionSystemContextReadResultDto
{
    /// <summary>
    /// The scope that was requested (e.g. "workflow", "user-type", "term-definition").
    /// </summary>
    public string Scope { get; set; } = string.Empty;

    /// <summary>
    /// The structured context containing Workflows, UserTypes, and TermDefinitions.
    /// Only the scoped element is present; others are null.
    /// </summary>
    public SystemContextDto SystemContext { get; set; } = new();

    /// <summary>
    /// The context rendered as Markdown.
    /// </summary>
    public string FormattedMarkdown { get; set; } = string.Empty;
}
