using System;

namespace Contracts.Dto;

/// <summary>
/// Saves organization-level process definitions through the manager.
/// </summary>
public class UpdateOrganizationProcessesManagerRequestDto
{
    /// <summary>
    /// Workspace whose owner context receives the nested process update.
    /// </summary>
    public Guid WorkspaceId { get; set; }
    public UpdateOrganizationProcessesRequestDto Update { get; set; } = new();
}
