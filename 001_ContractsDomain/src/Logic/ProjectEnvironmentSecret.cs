namespace Contracts.Domain.Logic;

/// <summary>
/// Decrypted project environment credentials.
/// Returned by GetProjectEnvironmentWithCredentialsAsync for deployment use.
/// </summary>
public class ProjectEnvironmentSecret
{
    /// <summary>
    /// Database password for the Supabase project
    /// </summary>
    public string? SupabaseDatabasePassword { get; set; }
}
