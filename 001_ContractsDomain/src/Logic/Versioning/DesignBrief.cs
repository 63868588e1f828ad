/*
 * Design direction made of enum choices for source path, typography, radius and density, free-text
 * notes, and primary, secondary and accent colours. The colours are plain strings that start
 * empty, and no format is enforced on them.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.Versioning;

public class DesignBrief
{
    public DesignBriefSourcePathType SourcePathType { get; set; }
    public DesignBriefTypographyStyleType TypographyStyleType { get; set; }
    public DesignBriefRadiusStyleType RadiusStyleType { get; set; }
    public DesignBriefDensityStyleType DensityStyleType { get; set; }
    public string DirectionNotes { get; set; } = string.Empty;
    public string PrimaryColor { get; set; } = string.Empty;
    public string SecondaryColor { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
}
