/*
 * Carries a project id with README content, empty by default.
 */
namespace Contracts.Dto;

public class MigrateProjectReadmeRequestDto
{
    public Guid ProjectId { get; set; }
    public string ReadmeContent { get; set; } = string.Empty;
}
