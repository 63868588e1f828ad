/*
 * Completes a project's development environment setup with the environment name and a Supabase
 * secret key.
 */
namespace Contracts.Dto.Versions;

public class CompleteDevelopmentEnvironmentSetupRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string SupabaseSecretKey { get; set; } = string.Empty;
}
