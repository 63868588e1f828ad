/*
 * Identifies the project whose active version is requested.
 */
namespace Contracts.Dto.Versions;

public class GetActiveVersionRequestDto
{
    public Guid ProjectId { get; set; }
}
