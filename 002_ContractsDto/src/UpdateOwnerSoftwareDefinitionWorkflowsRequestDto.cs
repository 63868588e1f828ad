/*
 * Workflow entries to write plus keys to remove, both lists initially empty.
 */
using System.Collections.Generic;

namespace Contracts.Dto;

public class UpdateOwnerSoftwareDefinitionWorkflowsRequestDto
{
    public List<OwnerSoftwareWorkflowDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
