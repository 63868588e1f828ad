namespace Contracts.Dto;

/// <summary>
/// DTO for workspace settings information.
/// </summary>
public class WorkspaceSettingsDto
{
    /// <summary>
    /// Gets or sets the workspace ID.
    /// </summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>
    /// Gets or sets the workspace name.
    /// </summary>
    public string WorkspaceName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the list of owners with their user information.
    /// </summary>
    public List<UserWithRoleDto> Owners { get; set; } = [];

    /// <summary>
    /// Gets or sets the list of members (non-owner users) with their user information.
    /// </summary>
    public List<UserWithRoleDto> Members { get; set; } = [];

    /// <summary>
    /// Gets the total number of users in the workspace (owners + members).
    /// </summary>
    public int UserCount => (Owners?.Count ?? 0) + (Members?.Count ?? 0);

    /// <summary>
    /// Gets or sets the list of invitations associated with the workspace.
    /// </summary>
    public List<InvitationDto> Invitations { get; set; } = [];

    /// <summary>
    /// Gets or sets whether the current user can invite to this workspace.
    /// </summary>
    public bool InviteEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the current balance formatted as a string with 2 decimal places.
    /// </summary>
    public string? CurrentBalance { get; set; }

    /// <summary>
    /// Gets or sets the recharge threshold formatted as a string with 2 decimal places.
    /// When balance falls below this value, recharge is triggered.
    /// </summary>
    public string RechargeThreshold { get; set; } = "0";

    /// <summary>
    /// Gets or sets the amount to 'recharge up to' - the target balance amount formatted as a string with 2 decimal places.
    /// When recharge is triggered, the balance is added until it reaches this amount.
    /// </summary>
    public string? RechargeUpTo { get; set; }

    /// <summary>
    /// Gets or sets whether automatic recharge is enabled.
    /// </summary>
    public bool RechargeEnabled { get; set; }

    /// <summary>
    /// Gets or sets the payment method summary for the Stripe customer.
    /// </summary>
    public PaymentMethodSummaryDto? PaymentMethod { get; set; }

    /// <summary>
    /// Gets or sets whether the current balance is greater than zero.
    /// </summary>
    public bool HasPositiveBalance { get; set; }

    /// <summary>
    /// Gets or sets whether the current balance is the free trial balance.
    /// </summary>
    public bool IsFreeTrialBalance { get; set; }
}

/// <summary>
/// DTO representing a user with their workspace role.
/// </summary>
public class UserWithRoleDto
{
    /// <summary>
    /// Gets or sets the user information.
    /// </summary>
    public UserDto? User { get; set; }

    /// <summary>
    /// Gets or sets the role of the user in the workspace.
    /// </summary>
    public Contracts.Domain.Enums.WorkspaceRole Role { get; set; }
}
