/*
 * Identifies a project and a user, to look up that user's in-progress task.
 */
namespace Contracts.Dto.Tasks;

public class GetInProgressTaskForUserRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid UserId { get; set; }
}
