/*
 * Corner radius style options; None is the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefRadiusStyleType
{
    None,
    Sharp,
    Balanced,
    Soft
}
