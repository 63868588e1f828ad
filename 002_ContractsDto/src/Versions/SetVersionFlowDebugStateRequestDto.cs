/*
 * Sets a project's version-flow debug state using a string state key.
 */
namespace Contracts.Dto.Versions;

public class SetVersionFlowDebugStateRequestDto
{
    public Guid ProjectId { get; set; }
    public string StateKey { get; set; } = string.Empty;
}
