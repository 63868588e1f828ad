/*
 * Carries only the project id whose design brief is reset.
 */
namespace Contracts.Dto.CoreContext;

public class ResetDesignBriefRequestDto
{
    public Guid ProjectId { get; set; }
}
