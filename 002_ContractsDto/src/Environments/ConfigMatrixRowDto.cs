/*
 * Describes one configuration key per row, setting its local value beside the environment's value
 * and flagging whether it must be set or will be deleted.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

public class ConfigMatrixRowDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ConfigType Type { get; set; }
    public bool IsSecret { get; set; }
    public string? LocalValue { get; set; }
    public string? EnvironmentValue { get; set; }
    /// <summary>
    /// Candidate values taken from other environments; the list starts empty.
    /// </summary>
    public List<ConfigSuggestionDto> Suggestions { get; set; } = [];
    public bool NeedsToSet { get; set; }
    public bool WillBeDeleted { get; set; }
    /// <summary>
    /// Guidance text, button text and URL are all optional.
    /// </summary>
    public string? GuidanceText { get; set; }
    public string? GuidanceButtonText { get; set; }
    public string? GuidanceUrl { get; set; }
}

/// <summary>
/// One candidate value, tagged with the environment it came from and its secret flag.
/// </summary>
public class ConfigSuggestionDto
{
    public string SourceEnvironment { get; set; } = string.Empty;
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
}
