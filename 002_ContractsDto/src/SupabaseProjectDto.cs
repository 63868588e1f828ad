namespace Contracts.Dto;

public class SupabaseProjectDto
{
    public string ProjectRef { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string PublishableKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;
    public string AnonKey { get; set; } = string.Empty;
    public string ServiceRoleKey { get; set; } = string.Empty;
    public string JwtKey { get; set; } = string.Empty;
}

public class SupabaseKeysDto
{
    public string PublishableKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;
    public string AnonKey { get; set; } = string.Empty;
    public string ServiceRoleKey { get; set; } = string.Empty;
    public string JwtKey { get; set; } = string.Empty;
}

/// <summary>
/// Answer of Supabase's project delete call; nothing of it is read.
/// </summary>
public class DeleteProjectResponseDto
{
}
