/*
 * Carries a single project id, which is Guid.Empty when unset.
 */
namespace Contracts.Dto;

public class GetSystemContextRequestDto
{
    public Guid ProjectId { get; set; }
}
