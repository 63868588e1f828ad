/*
 * Links a design brief thread to a project, passing both ids as Guids.
 */
namespace Contracts.Dto.CoreContext;

public class SetDesignBriefThreadRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid ThreadId { get; set; }
}
