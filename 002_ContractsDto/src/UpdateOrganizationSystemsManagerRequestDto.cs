using System;

namespace Contracts.Dto;

/// <summary>
/// Saves organization-level system definitions through the manager.
/// </summary>
public class UpdateOrganizationSystemsManagerRequestDto
{
    /// <summary>
    /// Workspace whose owner context receives the nested update.
    /// </summary>
    public Guid WorkspaceId { get; set; }
    public UpdateOrganizationSystemsRequestDto Update { get; set; } = new();
}
