/*
 * Asks to delete a project by id and reports each part separately: the git repository, the local
 * files, and for each environment its Azure and Supabase resources.
 */
namespace Contracts.Dto;

public class DeleteProjectRequestDto
{
    public Guid ProjectId { get; set; }
}

public class DeleteProjectResultDto
{
    /// <summary>
    /// Each part has its own flag and error text, so a partial deletion shows which parts remain.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    public bool GiteaRepoDeleted { get; set; }
    public string? GiteaRepoError { get; set; }
    public bool LocalFilesDeleted { get; set; }
    public string? LocalFilesError { get; set; }
    public List<DeleteEnvironmentStatusDto> EnvironmentStatuses { get; set; } = new();
}

public class DeleteEnvironmentStatusDto
{
    public string EnvironmentName { get; set; } = string.Empty;
    public bool AzureDeleted { get; set; }
    public bool SupabaseDeleted { get; set; }
}
