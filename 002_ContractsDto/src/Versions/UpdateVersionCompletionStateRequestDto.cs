/*
 * Sets the completion state of one version within a project.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class UpdateVersionCompletionStateRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public VersionCompletionState CompletionState { get; set; }
}
