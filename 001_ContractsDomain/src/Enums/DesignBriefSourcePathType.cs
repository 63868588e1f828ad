/*
 * Starting-point options for a design brief; None is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefSourcePathType
{
    None,
    ExistingVisualReferences,
    ExistingBrandAssets,
    FromScratch
}
