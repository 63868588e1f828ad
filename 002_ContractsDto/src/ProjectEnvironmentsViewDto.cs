using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;
using Contracts.Dto.Projects;

namespace Contracts.Dto;

/// <summary>
/// Summary of a single environment.
/// </summary>
public class EnvironmentSummaryDto
{
    /// <summary>Canonical environment name (e.g. Development, Production).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Catch-up ceiling: the count of completed development tasks when this environment
    /// was last deployed to. The UI offers tasks 1..DeployedRangeEnd as pre-checked
    /// catch-up candidates when this environment is the selected target.
    /// </summary>
    public int DeployedRangeEnd { get; set; }

    /// <summary>
    /// The highest-seq task this environment successfully deployed (or up to), callable
    /// from any env as a re-roll pinned to that env. Null when this env has never
    /// successfully deployed.
    /// </summary>
    public Guid? LastDeployedTaskId { get; set; }

    /// <summary>
    /// Non-null when this single environment is in trouble. When the environment is
    /// healthy this is null and the tile renders with no alert styling.
    /// </summary>
    public string? IssueMessage { get; set; }

    /// <summary>
    /// When set, the X-on-failure path has terminalized this environment and this
    /// field carries the recovery blurb (e.g. "Click Undo above to renumber …").
    /// Null when the environment is not in a terminal state.
    /// </summary>
    public string? TerminalIssueMessage { get; set; }

    /// <summary>
    /// Resources deployed for this environment; empty when none exist.
    /// </summary>
    public List<EnvResourceSummaryDto> Resources { get; set; } = new();

    /// <summary>
    /// The default URL for an Azure Static Web App environment (e.g.
    /// "https://lively-forest-abc123.5.azurestaticapps.net").
    /// Empty when the environment has no Static Web App resource.
    /// </summary>
    public string? AzureStaticWebAppUrl { get; set; }

    /// <summary>
    /// Null when the environment has no such domain.
    /// </summary>
    public string? ZensaVexCloudDomainName { get; set; }

    /// <summary>
    /// IDs of tasks eligible for redeploy for this environment. When it equals the
    /// most-recent completed tasks array (frontmost-first prefix), the "Undo Last
    /// Task Deployment" button is enabled.
    /// </summary>
    public List<Guid> DeployableTaskIds { get; set; } = new();

    /// <summary>
    /// Environment-scoped custom domain currently stored for this environment.
    /// This remains separate from linked custom-domain account resources.
    /// </summary>
    public string? ConfiguredCustomDomain { get; set; }

    /// <summary>
    /// Read together with HasValidPaymentMethod to decide whether the custom-domain callout is
    /// shown.
    /// </summary>
    public string? PrimaryCustomDomain { get; set; }

    /// <summary>
    /// DNS records the owner must set for the custom domain; empty when none are needed.
    /// </summary>
    public List<Contracts.Dto.Environments.CustomDomainDnsRecordDto> CustomDomainDnsRecords { get; set; } = new();

    /// <summary>
    /// Whether the DNS records above have been checked as correct.
    /// </summary>
    public bool CustomDomainDnsVerified { get; set; }
}

public class EnvResourceSummaryDto
{
    /// <summary>Resource key matching the environment definition's Resource.Key (e.g. "appService").</summary>
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Display text shown for the resource.
    /// </summary>
    public string Label { get; set; } = string.Empty;
    /// <summary>Currently-applied catalog SKU/pricing-tier key (e.g. "B1").</summary>
    public string? Sku { get; set; }
    /// <summary>Catalog SKUs the user may switch this resource to (current first). Null when the resource is not a configurable tier slot or the tier is locked.</summary>
    public List<string>? AllowedSkus { get; set; }
    /// <summary>True when the user may edit this resource; false when its tier is project-locked.</summary>
    public bool? Editable { get; set; }
    /// <summary>
    /// Provider and portal link are nullable and absent for resources that have none.
    /// </summary>
    public string? Provider { get; set; }
    public string? PortalUrl { get; set; }
}

/// <summary>
/// Response for the project environments tab.
/// </summary>
public class ProjectEnvironmentsViewDto
{
    /// <summary>Human/AI-facing identifier for this project. Scopes all prompt-run cost queries.</summary>
    public string UserFriendlyName { get; set; } = string.Empty;

    /// <summary>User-facing plain-language project name.</summary>
    public string ProjectName { get; set; } = string.Empty;

    /// <summary>
    /// Project and workspace identifiers scope the environment data in this view.
    /// </summary>
    public Guid ProjectId { get; set; }

    public Guid WorkspaceId { get; set; }

    /// <summary>
    /// Project-level authoritative deployment provider. Null when brand-new, the first
    /// deployment attempt failed before creating any resource of any kind, the owner
    /// previously cleared it, or the project uses VersionFlow hosting.
    /// </summary>
    public DeploymentProviderType? DeploymentProvider { get; set; }

    /// <summary>
    /// True when the workspace has at least one stored Supabase connection row, so
    /// the unified Enhance flow may show the optional backend assist choices.
    /// </summary>
    public bool HasSupabase { get; set; }

    /// <summary>
    /// True when the workspace has a configured Azure tenant/subscription pair.
    /// </summary>
    public bool HasAzure { get; set; }

    /// <summary>
    /// Persisted Azure subscription identifier for this project's workspace configuration.
    /// </summary>
    public string? AzureSubscriptionId { get; set; }

    /// <summary>
    /// Persisted Azure tenant identifier for this project's workspace configuration.
    /// </summary>
    public string? AzureTenantId { get; set; }

    /// <summary>
    /// Flavor (stack) selection for this project.
    /// </summary>
    public ProjectFlavorDto Flavor { get; set; } = new();

    /// <summary>
    /// One summary per environment of the project.
    /// </summary>
    public List<EnvironmentSummaryDto> Environments { get; set; } = new();

    /// <summary>
    /// True when the workspace has a non-expired, non-banned Stripe payment method.
    /// The frontend uses this (together with each env's
    /// <see cref="EnvironmentSummaryDto.PrimaryCustomDomain"/>) to surface the
    /// "Add your domain name" callout - it only fires when the live env has no
    /// custom domain assigned but the customer is eligible to add one.
    /// </summary>
    public bool HasValidPaymentMethod { get; set; }

    /// <summary>
    /// When this is Development, the frontend shows an
    /// "Improve AI Efficiency" button in the panel header. Empty when the
    /// project is brand-new (no threads anywhere).
    /// </summary>
    public List<TimelineTaskDto> CompletedTasks { get; set; } = new();

    /// <summary>
    /// Returns normalized environment resource package-tier defaults and per-project locks.
    /// </summary>
    public List<Contracts.Dto.Environments.EnvironmentTierCatalogDto> TierCatalogs { get; set; } = new();
}

/// <summary>
/// Completed task entry listed in the environments view timeline.
/// </summary>
public class TimelineTaskDto
{
    public Guid TaskId { get; set; }
    public TaskType TaskType { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string TaskName { get; set; } = "";
}
