using System.Collections.Concurrent;

namespace App.Local.Accessors;

/// <summary>
/// Keeps the PKCE verifier (and the tenant, if any) of each Azure sign-in between the authorize URL and
/// its callback. A state can be used once and expires after ten minutes.
/// </summary>
public static class OAuthStateStore
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, (string CodeVerifier, string? TenantId, DateTime ExpiresUtc)> States = new();

    public static void Set(string state, string codeVerifier, string? tenantId)
    {
        foreach (var expired in States.Where(s => s.Value.ExpiresUtc < DateTime.UtcNow).Select(s => s.Key).ToList())
        {
            States.TryRemove(expired, out _);
        }
        States[state] = (codeVerifier, tenantId, DateTime.UtcNow + Lifetime);
    }

    public static bool TryConsume(string state, out string codeVerifier, out string? tenantId)
    {
        codeVerifier = string.Empty;
        tenantId = null;
        if (!States.TryRemove(state, out var entry) || entry.ExpiresUtc < DateTime.UtcNow)
        {
            return false;
        }
        codeVerifier = entry.CodeVerifier;
        tenantId = entry.TenantId;
        return true;
    }
}
