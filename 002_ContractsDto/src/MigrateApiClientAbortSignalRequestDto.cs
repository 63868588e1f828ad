/*
 * Carries a project id with API client file content as a string.
 */
namespace Contracts.Dto;

public class MigrateApiClientAbortSignalRequestDto
{
    public Guid ProjectId { get; set; }
    public string ApiClientContent { get; set; } = string.Empty;
}
