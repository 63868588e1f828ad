/*
 * Holds just a workspace identifier, which is Guid.Empty when not assigned.
 */
using System;

namespace Contracts.Dto;

public class ResetOwnerSoftwareDefinitionRequestDto
{
    public Guid WorkspaceId { get; set; }
}
