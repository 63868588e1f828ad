/*
 * Records the version-flow build path chosen for a project.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class ChooseVersionFlowBuildPathRequestDto
{
    public Guid ProjectId { get; set; }
    public VersionFlowBuildPath BuildPath { get; set; }
}
