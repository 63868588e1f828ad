using System;

namespace Contracts.Dto;

/// <summary>
/// Associates the owner software-definition container with the active owner thread.
/// </summary>
public class SetOwnerSoftwareDefinitionThreadRequestDto
{
    /// <summary>
    /// Both identifiers are required value types; Guid.Empty is sent when a caller omits one.
    /// </summary>
    public Guid WorkspaceId { get; set; }
    public Guid ThreadId { get; set; }
}
