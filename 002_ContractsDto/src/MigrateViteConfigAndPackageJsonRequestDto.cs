/*
 * Carries a project id with Vite config content, empty by default.
 */
namespace Contracts.Dto;

public class MigrateViteConfigAndPackageJsonRequestDto
{
    public Guid ProjectId { get; set; }
    public string ViteConfigContent { get; set; } = string.Empty;
}
