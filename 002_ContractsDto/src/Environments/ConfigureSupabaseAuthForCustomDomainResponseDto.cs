/*
 * Success flag with an optional message for the Supabase auth configuration.
 */
namespace Contracts.Dto.Environments;

public class ConfigureSupabaseAuthForCustomDomainResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
