/*
 * Requests a new version for the given project; only the project ID is sent.
 */
namespace Contracts.Dto.Versions;

public class CreateVersionRequestDto
{
    public Guid ProjectId { get; set; }
}
