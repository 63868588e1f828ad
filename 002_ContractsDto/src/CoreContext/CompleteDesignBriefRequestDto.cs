/*
 * Carries only the project id for completing that project's design brief.
 */
namespace Contracts.Dto.CoreContext;

public class CompleteDesignBriefRequestDto
{
    public Guid ProjectId { get; set; }
}
