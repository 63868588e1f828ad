/*
 * Density style options, with None as the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefDensityStyleType
{
    None,
    Compact,
    Balanced,
    Spacious
}
