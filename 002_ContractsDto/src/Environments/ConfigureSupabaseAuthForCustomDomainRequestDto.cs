/*
 * Names the project, environment and custom domain for configuring Supabase auth.
 */
namespace Contracts.Dto.Environments;

public class ConfigureSupabaseAuthForCustomDomainRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string CustomDomain { get; set; } = string.Empty;
}
