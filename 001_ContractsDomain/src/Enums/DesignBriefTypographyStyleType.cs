/*
 * Typography style choices for a design brief; None is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefTypographyStyleType
{
    None,
    NeutralSans,
    RefinedSans,
    FriendlySans,
    EditorialSerif,
    OperationalSans
}
