/*
 * Pairs workspace and thread identifiers with a finish payload that starts non-null.
 */
using System;

namespace Contracts.Dto;

public class FinishOwnerSoftwareDefinitionSessionManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public Guid ThreadId { get; set; }
    public FinishOwnerSoftwareDefinitionSessionRequestDto Finish { get; set; } = new();
}
