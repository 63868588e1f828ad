/*
 * Wraps a checklist update payload, created non-null, with its workspace identifier.
 */
using System;

namespace Contracts.Dto;

public class UpdateOrganizationInterviewChecklistManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public UpdateOrganizationInterviewChecklistRequestDto Update { get; set; } = new();
}
