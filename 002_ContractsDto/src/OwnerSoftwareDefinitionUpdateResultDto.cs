using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Returns the updated software definition plus what changed.
/// </summary>
public class OwnerSoftwareDefinitionUpdateResultDto
{
    public OwnerSoftwareDefinitionDto SoftwareDefinition { get; set; } = new();
    /// <summary>
    /// Sections touched by the update; an empty list means nothing changed.
    /// </summary>
    public List<OwnerSoftwareDefinitionSectionType> ChangedSections { get; set; } = new();
    /// <summary>
    /// Keys of the entries that changed, across all sections.
    /// </summary>
    public List<string> ChangedKeys { get; set; } = new();
}
