/*
 * Carries only the workspace identifier; defaults to Guid.Empty when unset.
 */
using System;

namespace Contracts.Dto;

public class ResetOrganizationContextRequestDto
{
    public Guid WorkspaceId { get; set; }
}
