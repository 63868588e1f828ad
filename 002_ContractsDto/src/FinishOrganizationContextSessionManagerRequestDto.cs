/*
 * Pairs a workspace identifier with a finish payload that starts non-null.
 */
using System;

namespace Contracts.Dto;

public class FinishOrganizationContextSessionManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public FinishOrganizationContextSessionRequestDto Finish { get; set; } = new();
}
