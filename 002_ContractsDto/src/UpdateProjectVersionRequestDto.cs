/*
 * Sets a project's version to the given integer, NewVersion.
 */
namespace Contracts.Dto;

public class UpdateProjectVersionRequestDto
{
    public Guid ProjectId { get; set; }
    public int NewVersion { get; set; }
}
