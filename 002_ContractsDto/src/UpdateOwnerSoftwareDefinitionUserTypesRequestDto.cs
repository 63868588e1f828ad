/*
 * User-type entries to write plus keys to remove, both lists initially empty.
 */
using System.Collections.Generic;

namespace Contracts.Dto;

public class UpdateOwnerSoftwareDefinitionUserTypesRequestDto
{
    public List<OwnerSoftwareUserTypeDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
