using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;
using Contracts.Dto.Projects;

namespace Contracts.Dto;

/// <summary>
/// Full project DTO for API responses.
/// </summary>
public class ProjectFullDto
{
    /// <summary>
    /// Project identity fields follow the same shape as ProjectDto.
    /// </summary>
    public string UserFriendlyName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public Guid WorkspaceId { get; set; }
    /// <summary>
    /// Repository and resource group names are empty for projects that do not use that
    /// infrastructure.
    /// </summary>
    public string GiteaRepoName { get; set; } = string.Empty;
    public string GiteaRepoOwner { get; set; } = string.Empty;
    public string AzureResourceGroupName { get; set; } = string.Empty;
    /// <summary>
    /// UI component system selection.
    /// </summary>
    public bool UsesShadcnUi { get; set; }
    /// <summary>
    /// Project-level authoritative deployment provider. Null when brand-new, the first
    /// deployment attempt failed before creating any resource of any kind, or the
    /// owner previously cleared it.
    /// </summary>
    public DeploymentProviderType? DeploymentProvider { get; set; }
    /// <summary>
    /// Project flavor (stack) selection.
    /// </summary>
    public ProjectFlavorDto Flavor { get; set; } = new();
    /// <summary>
    /// The active project version (for VersionFlow projects).
    /// Null for projects that have not yet been versioned.
    /// Includes Capabilities, LayerProfile, DerivationProfile, pipeline state, and build metadata.
    /// </summary>
    public VersionDto? ActiveVersion { get; set; }
    /// <summary>
    /// Project-level configuration values; each environment carries its own list as well.
    /// </summary>
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
    /// <summary>
    /// Per-environment infrastructure details, one entry per environment.
    /// </summary>
    public List<ProjectEnvironmentDto> Environments { get; set; } = new();

    /// <summary>
    /// True if the project uses the VersionFlow path (no Gitea/Azure infrastructure).
    /// When false, the project uses the legacy Azure/Gitea path.
    /// </summary>
    public bool? UseVersionFlow { get; set; }

    /// <summary>
    /// Validated build path for VersionFlow projects (StandardVitePnpm or DotNetAspire).
    /// </summary>
    public VersionFlowBuildPath? VersionFlowBuildPath { get; set; }
}

public class ProjectEnvironmentDto
{
    /// <summary>
    /// Environment name, matched against the environment summaries by name.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string CommitSha { get; set; } = string.Empty;
    /// <summary>
    /// Gitea branch name for this environment (e.g. "live" or "development").
    /// </summary>
    public string GiteaBranchName { get; set; } = string.Empty;
    public string SupabaseProjectName { get; set; } = string.Empty;
    public string SupabaseProjectRef { get; set; } = string.Empty;
    public string SupabasePort { get; set; } = string.Empty;
    public string SupabaseHost { get; set; } = string.Empty;

    /// <summary>
    /// Azure deployment fields - matches the env domain entity so the frontend can
    /// show environment-scoped infrastructure values after adopt/redeploy.
    /// </summary>
    public string AzureAppServicePlanId { get; set; } = string.Empty;
    public string AzureAppServicePlanName { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the other Azure fields this is nullable, yet it still defaults to an empty string.
    /// </summary>
    public string? AzureAppServicePlanSku { get; set; } = string.Empty;
    public string AzureAppServiceName { get; set; } = string.Empty;
    public string AzureAppServiceUrl { get; set; } = string.Empty;
    /// <summary>
    /// Guid.Empty means no publish profile is stored.
    /// </summary>
    public Guid AzureAppServicePublishProfileId { get; set; } = Guid.Empty;

    /// <summary>
    /// Azure Static Web Apps deployment fields.
    /// </summary>
    public string AzureStaticWebAppName { get; set; } = string.Empty;
    public string AzureStaticWebAppUrl { get; set; } = string.Empty;
    public string? AzureStaticWebAppSku { get; set; } = string.Empty;
    /// <summary>
    /// Guid.Empty means no deployment token is stored.
    /// </summary>
    public Guid AzureStaticWebAppDeploymentTokenId { get; set; } = Guid.Empty;

    /// <summary>
    /// Both Supabase keys default to empty when no Supabase project is linked.
    /// </summary>
    public string SupabaseAnonKey { get; set; } = string.Empty;
    public string SupabaseServiceRoleKey { get; set; } = string.Empty;
    /// <summary>
    /// Friendly one-liner surfaced in the env card when this environment is in
    /// trouble (e.g. "This environment is temporarily offline and is healed
    /// automatically."). Null when the environment is healthy.
    /// </summary>
    public string IssueMessage { get; set; } = string.Empty;

    /// <summary>
    /// Primary tenant-owned custom domain for this environment. The backing account
    /// linked resource still stores all host labels in a comma-separated value.
    /// </summary>
    public string PrimaryCustomDomain { get; set; } = string.Empty;

    /// <summary>
    /// Whether DNS for PrimaryCustomDomain has been verified.
    /// </summary>
    public bool PrimaryCustomDomainDnsVerified { get; set; }

    // ---- ZensaVexCloud fields ----
    public string ZensaVexCloudDomainName { get; set; } = string.Empty;
    /// <summary>
    /// These ZensaVexCloud fields remain empty when the environment is not hosted there.
    /// </summary>
    public string ZensaVexCloudMachineId { get; set; } = string.Empty;
    public string ZensaVexCloudMachineIpV4 { get; set; } = string.Empty;
    public string ZensaVexCloudRegion { get; set; } = string.Empty;
    public string ZensaVexCloudSizeSlug { get; set; } = string.Empty;
    public string ZensaVexCloudFirewallId { get; set; } = string.Empty;
    /// <summary>
    /// Zero means no SSH key is recorded.
    /// </summary>
    public long ZensaVexCloudSshKeyId { get; set; }
    /// <summary>
    /// These secret identifiers default to Guid.Empty when no key material is stored.
    /// </summary>
    public Guid ZensaVexCloudSshKeyFingerprintSecretId { get; set; } = Guid.Empty;
    public Guid ZensaVexCloudSshPrivateKeySecretId { get; set; } = Guid.Empty;

    /// <summary>
    /// Configuration values scoped to this environment.
    /// </summary>
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
}
