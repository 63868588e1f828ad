/*
 * Supplementary views for a design brief; None is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefSupplementViewType
{
    None,
    PathChoices,
    ExistingVisualReferences,
    ExistingAssets,
    FromScratchTokens,
    CurrentBrief
}
