/*
 * Arguments for updating Supabase auth settings: user id, project ref, site URL and redirect URLs,
 * all defaulting to empty values rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Contracts.Domain.Logic;

public class UpdateSupabaseAuthArgs
{
    public Guid UserId { get; set; }
    public string ProjectRef { get; set; } = string.Empty;
    public string SiteUrl { get; set; } = string.Empty;
    public IEnumerable<string> RedirectUrls { get; set; } = Enumerable.Empty<string>();
}
