/*
 * Workspace and thread identifiers plus a workflow update payload that starts non-null.
 */
using System;

namespace Contracts.Dto;

public class UpdateOwnerSoftwareDefinitionWorkflowsManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public Guid ThreadId { get; set; }
    public UpdateOwnerSoftwareDefinitionWorkflowsRequestDto Update { get; set; } = new();
}
