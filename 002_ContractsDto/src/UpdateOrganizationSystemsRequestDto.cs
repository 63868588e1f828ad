using System.Collections.Generic;

namespace Contracts.Dto;

/// <summary>
/// Saves organization-level system definitions inside the owner context.
/// </summary>
public class UpdateOrganizationSystemsRequestDto
{
    /// <summary>
    /// Entries to add or replace; initialized empty so a missing list deserializes as no upserts.
    /// </summary>
    public List<OrganizationSystemDto> Upsert { get; set; } = new();
    /// <summary>
    /// Keys of systems to remove; an empty list removes nothing.
    /// </summary>
    public List<string> RemoveKeys { get; set; } = new();
}
