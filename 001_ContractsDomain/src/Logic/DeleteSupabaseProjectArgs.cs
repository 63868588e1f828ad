/*
 * Arguments for deleting a Supabase project, identified by user and project ref.
 */
using System;

namespace Contracts.Domain.Logic;

public class DeleteSupabaseProjectArgs
{
    public Guid UserId { get; set; }
    public string ProjectRef { get; set; } = string.Empty;
}
