/*
 * Identifiers and names for a project, its workspace and external hosting accounts; every string
 * defaults to empty, so unset values read as empty, not null.
 */
using System;

namespace Contracts.Dto;

/// <summary>
/// Provisioning information for project cleanup tasks.
/// </summary>
public class ProjectProvisioningInfoDto
{
    public string UserFriendlyName { get; set; } = string.Empty;
    /// <summary>
    /// ProjectId and WorkspaceId are Guids that read as Guid.Empty when never assigned.
    /// </summary>
    public Guid ProjectId { get; set; }
    public Guid WorkspaceId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string ProjectDescription { get; set; } = string.Empty;
    public string GiteaRepoName { get; set; } = string.Empty;
    public string WorkspaceName { get; set; } = string.Empty;
    public string GiteaOrgName { get; set; } = string.Empty;
    public string SupabaseOrganizationId { get; set; } = string.Empty;
    public string AzureSubscriptionId { get; set; } = string.Empty;
    public string AzureTenantId { get; set; } = string.Empty;
}
