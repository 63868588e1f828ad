using Contracts.Domain.Logic;
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Database;

/// <summary>
/// Per-environment deployment metadata for a <see cref="Project"/>. Each project holds a list of
/// these entries identified by environment name (e.g. "Dev", "Staging", "Prod").
/// </summary>
public class ApplicationEnvironment
{
    /// <summary>
    /// The environment name ("Dev", "Staging", "Prod", …). Serves as the entry's identifier
    /// within the project's environment list.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// This environment's deployed commit sha.
    /// </summary>
    public string CommitSha { get; set; } = string.Empty;

    /// <summary>
    /// This environment's Supabase project name. Empty for non-Supabase projects.
    /// </summary>
    public string SupabaseProjectName { get; set; } = string.Empty;

    /// <summary>
    /// The Supabase project ref (project id) for this environment. Empty otherwise.
    /// </summary>
    public string SupabaseProjectRef { get; set; } = string.Empty;

    /// <summary>
    /// The Supabase connection value for this environment. Empty until Supabase has been
    /// provisioned for this environment.
    /// </summary>
    public string SupabasePort { get; set; } = string.Empty;

    /// <summary>
    /// The hostname of this environment's Supabase database. Empty when Supabase is not configured.
    /// </summary>
    public string SupabaseHost { get; set; } = string.Empty;

    /// <summary>
    /// The Azure App Service plan name. Active only for Azure projects.
    /// </summary>
    public string AzureAppServicePlanName { get; set; } = string.Empty;

    /// <summary>
    /// The Azure App Service plan ARM resource id.
    /// </summary>
    public string AzureAppServicePlanId { get; set; } = string.Empty;

    /// <summary>
    /// The Azure App Service plan SKU name pinned for this environment.
    /// </summary>
    public string AzureAppServicePlanSku { get; set; } = string.Empty;

    /// <summary>
    /// The Azure App Service name.
    /// </summary>
    public string AzureAppServiceName { get; set; } = string.Empty;

    /// <summary>
    /// The Azure App Service default public URL.
    /// </summary>
    public string AzureAppServiceUrl { get; set; } = string.Empty;

    /// <summary>
    /// The id of the stored publish profile secret used for App Service deployment.
    /// </summary>
    public Guid AzureAppServicePublishProfileId { get; set; }

    /// <summary>
    /// The Azure Static Web App name. Active only for Azure projects.
    /// </summary>
    public string AzureStaticWebAppName { get; set; } = string.Empty;

    /// <summary>
    /// The Azure Static Web App public URL.
    /// </summary>
    public string AzureStaticWebAppUrl { get; set; } = string.Empty;

    /// <summary>
    /// The Azure Static Web App SKU pinned for this environment.
    /// </summary>
    public string AzureStaticWebAppSku { get; set; } = string.Empty;

    /// <summary>
    /// The id of the stored deployment token secret used for Static Web App deployment.
    /// </summary>
    public Guid AzureStaticWebAppDeploymentTokenId { get; set; }

    /// <summary>
    /// Environment-owned deployment issue message describing a current problem; empty when the
    /// environment is healthy.
    /// </summary>
    public string IssueMessage { get; set; } = string.Empty;

    /// <summary>
    /// Environment-owned primary custom domain (e.g. "app.example.com"). Empty until the user
    /// provides one.
    /// </summary>
    public string PrimaryCustomDomain { get; set; } = string.Empty;

    /// <summary>
    /// True once DNS for this environment's PrimaryCustomDomain has been verified.
    /// </summary>
    public bool PrimaryCustomDomainDnsVerified { get; set; }

    /// <summary>
    /// This environment's ZensaVex Cloud default hostname. Empty until computed.
    /// </summary>
    public string ZensaVexCloudDomainName { get; set; } = string.Empty;

    /// <summary>
    /// ZensaVex Cloud server id.
    /// </summary>
    public string ZensaVexCloudMachineId { get; set; } = string.Empty;

    /// <summary>
    /// Empty until a server has been provisioned for this environment.
    /// </summary>
    public string ZensaVexCloudMachineIpV4 { get; set; } = string.Empty;
    public string ZensaVexCloudRegion { get; set; } = string.Empty;
    public string ZensaVexCloudSizeSlug { get; set; } = string.Empty;
    /// <summary>
    /// Numeric key id; 0 when no key is registered.
    /// </summary>
    public long ZensaVexCloudSshKeyId { get; set; }
    public string ZensaVexCloudFirewallId { get; set; } = string.Empty;
    /// <summary>
    /// These secret ids are Guid.Empty when no secret is stored.
    /// </summary>
    public Guid ZensaVexCloudSshKeyFingerprintSecretId { get; set; }
    public Guid ZensaVexCloudSshPrivateKeySecretId { get; set; }

    /// <summary>
    /// Billing metadata for this environment's ZensaVex Cloud server.
    /// </summary>
    public ZensaVexCloudEnvironmentBillingMetadata ZensaVexCloudBilling { get; set; }

    /// <summary>
    /// This environment's configuration values. Empty until populated.
    /// </summary>
    public List<ConfigValue> ConfigValues { get; set; } = new();
}
