/*
 * Arguments for creating a Supabase project for a user: name, environment, database password,
 * organization and region. All start as empty strings.
 */
using System;

namespace Contracts.Domain.Logic;

public class CreateSupabaseProjectArgs
{
    public Guid UserId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string DatabasePassword { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
}
