/*
 * Finishes a version's requirements coordinator thread, supplying a closing summary and a
 * suggested next step, both as Markdown text.
 */
namespace Contracts.Dto.Versions;

public class FinishVersionRequirementsCoordinatorRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid ThreadId { get; set; }
    public string ClosingSummaryMarkdown { get; set; } = string.Empty;
    public string SuggestedNextStepMarkdown { get; set; } = string.Empty;
}
