/*
 * Term entries to write plus keys to remove, both lists initially empty.
 */
using System.Collections.Generic;

namespace Contracts.Dto;

public class UpdateOwnerSoftwareDefinitionDefinitionsRequestDto
{
    public List<OwnerSoftwareDefinitionTermDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
