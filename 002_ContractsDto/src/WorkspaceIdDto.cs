/*
 * Wraps a single workspace ID as a Guid.
 */
namespace Contracts.Dto;

public class WorkspaceIdDto
{
    public Guid WorkspaceId { get; set; }
}
