/*
 * A workspace record that lists owner, member and project ids as Guid lists that start empty. It
 * also keeps a Gitea org name, and Supabase and Azure identifiers that default to null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Contracts.Domain.Database;

public class Workspace : BaseEntity
{
	public string Name { get; set; } = string.Empty;

	public List<Guid> OwnerUserIds { get; set; } = new();

	public List<Guid> MemberUserIds { get; set; } = new();

	public List<Guid> ProjectIds { get; set; } = new();

	public string GiteaOrgName { get; set; } = string.Empty;
	
	public string SupabaseOrganizationId { get; set; }

	public string AzureSubscriptionId { get; set; }

	public string AzureTenantId { get; set; }
}
