/*
 * Identifies the project whose readme is requested; only the project ID is sent.
 */
namespace Contracts.Dto.Tasks;

public class GetReadMeRequestDto
{
    public Guid ProjectId { get; set; }
}
