/*
 * Supabase organization with an optional Id and a Name that is empty by default.
 */
namespace Contracts.Domain.Logic.ApplicationResources;

public class SupabaseOrganization
{
    public string? Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
