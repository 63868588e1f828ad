/*
 * Pairs a workspace identifier with an update payload that starts non-null.
 */
using System;

namespace Contracts.Dto;

public class UpdateOrganizationBusinessConceptsManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public UpdateOrganizationBusinessConceptsRequestDto Update { get; set; } = new();
}
