using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

/// <summary>
/// One business scenario inside a workflow; AcceptanceCriteria starts empty, never null.
/// </summary>
public class OwnerSoftwareWorkflowBusinessScenario
{
    /// <summary>Stable scenario key unique within the owning workflow.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Context paragraph describing the scenario in business language.</summary>
    public string Context { get; set; } = string.Empty;

    /// <summary>Acceptance criteria statements, usually phrased as "I want ...".</summary>
    public List<string> AcceptanceCriteria { get; set; } = [];
}

/// <summary>
/// Business screen captured from owner input. A screen can be represented as a
/// screenshot, hand-drawn drawing, or loose structured description.
/// </summary>
public class OwnerSoftwarePage
{
    /// <summary>Business-facing screen name.</summary>
    public string PageName { get; set; } = string.Empty;

    /// <summary>Short Markdown summary of the screen's purpose.</summary>
    public string PageSummary { get; set; } = string.Empty;
}
