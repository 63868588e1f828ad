/*
 * Pairs workspace and thread identifiers with an overview payload created non-null by default.
 */
using System;

namespace Contracts.Dto;

public class UpdateOwnerSoftwareDefinitionOverviewManagerRequestDto
{
    public Guid WorkspaceId { get; set; }
    public Guid ThreadId { get; set; }
    public UpdateOwnerSoftwareDefinitionOverviewRequestDto Update { get; set; } = new();
}
