/*
 * Request and view models for project billing settings. The view holds one card per environment,
 * each with its tier, price, status, bill and grace dates, and flags for grace period and
 * destruction marking.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Projects;

public sealed class GetProjectSettingsBillingRequestDto
{
    public Guid ProjectId { get; set; }
}

public sealed class ProjectSettingsBillingViewDto
{
    public List<ProjectSettingsEnvironmentBillingCardDto> EnvironmentCards { get; set; } = new();
}

public sealed class ProjectSettingsEnvironmentBillingCardDto
{
    public string EnvironmentName { get; set; } = string.Empty;

    /// <summary>
    /// Current ZensaVex Cloud tier for the environment, or <c>null</c> when never provisioned on ZensaVex Cloud.
    /// </summary>
    public ZensaVexCloudTier? Tier { get; set; }
    /// <summary>
    /// Price, status and dates are preformatted strings that default to empty, not typed values.
    /// </summary>
    public string TierName { get; set; } = string.Empty;

    public string MonthlyPriceDollars { get; set; } = string.Empty;

    public string BillingStatus { get; set; } = string.Empty;

    public string NextBillDate { get; set; } = string.Empty;

    public string GraceEndsAt { get; set; } = string.Empty;

    /// <summary>
    /// Kept as a separate flag beside the GraceEndsAt text.
    /// </summary>
    public bool IsInGracePeriod { get; set; }

    public bool MarkedForDestruction { get; set; }
}
