/*
 * Holds a workspace's software definition: session completion state and closing text, overview
 * markdown, and three keyed lists of workflows, user types and terms, each entry being a key, a
 * name and a markdown definition. Strings and lists start empty rather than null, so readers can
 * enumerate or concatenate without checks. The timestamps, thread and last-updater identifiers are
 * nullable and stay null until set.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto;

/// <summary>
/// Product-definition container owned by the organization-context owner thread family.
/// </summary>
public class OwnerSoftwareDefinitionDto
{
    public Guid WorkspaceId { get; set; }
    public Guid? ThreadId { get; set; }
    /// <summary>
    /// The completion flag and its timestamp are separate properties and nothing here keeps them
    /// consistent, so set both together.
    /// </summary>
    public bool IsDefinitionSessionComplete { get; set; }
    public DateTime? DefinitionSessionCompletedDateUtc { get; set; }
    public string DefinitionSessionClosingSummaryMarkdown { get; set; } = string.Empty;
    public string DefinitionSessionSuggestedNextStepMarkdown { get; set; } = string.Empty;
    public string OverviewMarkdown { get; set; } = string.Empty;
    public List<OwnerSoftwareWorkflowDto> Workflows { get; set; } = new();
    public List<OwnerSoftwareUserTypeDto> UserTypes { get; set; } = new();
    public List<OwnerSoftwareDefinitionTermDto> Definitions { get; set; } = new();
    public DateTime? CreatedDateUtc { get; set; }
    public DateTime? UpdatedDateUtc { get; set; }
    public Guid? LastUpdatedByUserId { get; set; }
}

public class OwnerSoftwareWorkflowDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DefinitionMarkdown { get; set; } = string.Empty;
}

public class OwnerSoftwareUserTypeDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DefinitionMarkdown { get; set; } = string.Empty;
}

public class OwnerSoftwareDefinitionTermDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DefinitionMarkdown { get; set; } = string.Empty;
}
