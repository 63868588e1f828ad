using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Saves organization-level process definitions inside the owner context.
/// </summary>
public class UpdateOrganizationProcessesRequestDto
{
    /// <summary>
    /// Section of the owner context the process upserts and removals apply to.
    /// </summary>
    public OrganizationContextSectionType Section { get; set; }
    /// <summary>
    /// Processes to add or replace; an empty list adds nothing.
    /// </summary>
    public List<OrganizationProcessDto> Upsert { get; set; } = new();
    /// <summary>
    /// Keys of processes to remove; an empty list removes nothing.
    /// </summary>
    public List<string> RemoveKeys { get; set; } = new();
}
