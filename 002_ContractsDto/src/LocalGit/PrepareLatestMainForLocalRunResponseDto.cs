using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

/// <summary>
/// On failure, CurrentBranchName, RelatedTaskId and CtaKind tell what blocks the checkout.
/// </summary>
public class PrepareLatestMainForLocalRunResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? CurrentBranchName { get; set; }
    public string? RelatedTaskId { get; set; }
    public GitCheckoutBlockedCtaKind? CtaKind { get; set; }
}
