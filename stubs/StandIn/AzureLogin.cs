// Stands in for Microsoft's identity platform (Azure sign-in) under /azure-login:
// GET /{tenant}/oauth2/v2.0/authorize signs in a directory account and redirects to the redirect URI
// with a code and the state; POST /{tenant}/oauth2/v2.0/token redeems a code (PKCE S256 checked) or a
// refresh token and answers access, refresh and id tokens (the id token carries tid and oid).
// The directory (accounts, tenants, subscriptions) and the issued tokens are kept in AzureDirectory,
// which ResourceManager.cs serves from.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace StandIn;

public class AzureDirectory
{
    public record Account(string Oid, string Email, string Name, string HomeTenantId, List<string> TenantIds);
    public record Tenant(string TenantId, string DisplayName, string DefaultDomain, string CountryCode);
    public record Subscription(string SubscriptionId, string TenantId, string DisplayName);
    public record AuthCode(string ClientId, string RedirectUri, string Challenge, Account Account, string? TenantId, DateTime ExpiresUtc);
    public record AccessGrant(Account Account, string TenantId, DateTime ExpiresUtc);

    public readonly object Lock = new();
    public List<Account> Accounts { get; } = new();
    public Dictionary<string, Tenant> Tenants { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Subscription> Subscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, AuthCode> Codes { get; } = new();
    public Dictionary<string, Account> RefreshTokens { get; } = new();
    public Dictionary<string, AccessGrant> AccessTokens { get; } = new();

    /// <summary>Starts with one account that is at home in one tenant and a guest in another, each tenant with one subscription.</summary>
    public AzureDirectory()
    {
        var home = AddTenant("Contoso", "contoso.onmicrosoft.com", "US");
        var guest = AddTenant("Fabrikam", "fabrikam.onmicrosoft.com", "ES");
        AddSubscription(home.TenantId, "Contoso Pay-As-You-Go");
        AddSubscription(guest.TenantId, "Fabrikam Development");
        Accounts.Add(new Account(Guid.NewGuid().ToString(), "azure.user@contoso.onmicrosoft.com", "Azure User", home.TenantId, [home.TenantId, guest.TenantId]));
    }

    public Tenant AddTenant(string name, string domain, string country)
    {
        var tenant = new Tenant(Guid.NewGuid().ToString(), name, domain, country);
        Tenants[tenant.TenantId] = tenant;
        return tenant;
    }

    public Subscription AddSubscription(string tenantId, string name)
    {
        var subscription = new Subscription(Guid.NewGuid().ToString(), tenantId, name);
        Subscriptions[subscription.SubscriptionId] = subscription;
        return subscription;
    }

    /// <summary>The account and tenant of a Resource Manager call's bearer token, or null when it is unknown or expired.</summary>
    public AccessGrant? Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        lock (Lock)
        {
            return AccessTokens.TryGetValue(token, out var grant) && grant.ExpiresUtc > DateTime.UtcNow ? grant : null;
        }
    }

    public static string NewToken() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
}

public static class AzureLogin
{
    private static readonly string[] Generic = ["common", "organizations"];

    public static void MapAzureLogin(this WebApplication app)
    {
        var directory = app.Services.GetRequiredService<AzureDirectory>();

        app.MapGet("/azure-login/{tenant}/oauth2/v2.0/authorize", (string tenant, HttpRequest request) =>
        {
            var q = request.Query;
            string redirectUri = q["redirect_uri"].ToString(), state = q["state"].ToString();
            // client_id and redirect_uri are only checked for presence, not against an app
            // registration as the real service does.
            if (string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(redirectUri) || q["response_type"] != "code"
                || string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256")
            {
                return Results.BadRequest(new { error = "invalid_request", error_description = "client_id, redirect_uri, response_type=code and an S256 code_challenge are required." });
            }
            lock (directory.Lock)
            {
                var hint = q["login_hint"].ToString();
                // There is no password or sign-in page: the first account matching login_hint, or
                // the first account when there is no hint, is signed in at once, whereas the real
                // endpoint shows a sign-in page.
                var account = directory.Accounts.FirstOrDefault(a => hint == "" || string.Equals(a.Email, hint, StringComparison.OrdinalIgnoreCase));
                string? tenantId = Generic.Contains(tenant, StringComparer.OrdinalIgnoreCase) ? null : tenant;
                if (account == null || (tenantId != null && !account.TenantIds.Contains(tenantId, StringComparer.OrdinalIgnoreCase)))
                {
                    return Results.Redirect($"{redirectUri}?error=access_denied&error_description={Uri.EscapeDataString("The account is not in this tenant.")}&state={Uri.EscapeDataString(state)}");
                }
                var code = AzureDirectory.NewToken();
                directory.Codes[code] = new AzureDirectory.AuthCode(q["client_id"]!, redirectUri, q["code_challenge"]!, account, tenantId, DateTime.UtcNow.AddMinutes(10));
                return Results.Redirect($"{redirectUri}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
            }
        });

        app.MapPost("/azure-login/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? pathTenant = Generic.Contains(tenant, StringComparer.OrdinalIgnoreCase) ? null : tenant;
            lock (directory.Lock)
            {
                AzureDirectory.Account account;
                string? tenantId;
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        if (!directory.Codes.Remove(form["code"].ToString(), out var code) || code.ExpiresUtc < DateTime.UtcNow)
                            return Error("invalid_grant", "The authorization code is unknown, used or expired.");
                        if (code.ClientId != form["client_id"] || code.RedirectUri != form["redirect_uri"])
                            return Error("invalid_grant", "client_id or redirect_uri do not match the authorization request.");
                        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
                        if (challenge != code.Challenge)
                            return Error("invalid_grant", "The code_verifier does not match the code_challenge.");
                        if (pathTenant != null && !string.Equals(pathTenant, code.TenantId, StringComparison.OrdinalIgnoreCase))
                            return Error("invalid_grant", "The code was issued for another tenant.");
                        account = code.Account;
                        tenantId = code.TenantId;
                        break;
                    case "refresh_token":
                        if (!directory.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out account!))
                            return Error("invalid_grant", "The refresh token is unknown or revoked.");
                        tenantId = pathTenant;
                        break;
                    default:
                        return Error("unsupported_grant_type", "Only authorization_code and refresh_token are supported.");
                }
                tenantId ??= account.HomeTenantId;
                if (!account.TenantIds.Contains(tenantId, StringComparer.OrdinalIgnoreCase))
                    return Error("invalid_grant", $"The account is not a member of tenant {tenantId}.");

                // Access and refresh tokens are random opaque strings checked only by lookup in
                // AzureDirectory, whereas the real service issues Resource Manager access tokens
                // as signed JWTs.
                var accessToken = AzureDirectory.NewToken();
                var refreshToken = AzureDirectory.NewToken();
                directory.AccessTokens[accessToken] = new AzureDirectory.AccessGrant(account, tenantId, DateTime.UtcNow.AddHours(1));
                // Refresh tokens never expire here and a redeemed one stays valid, since the
                // refresh_token case only reads this dictionary.
                directory.RefreshTokens[refreshToken] = account;
                // No signing credentials are given, so the id token is written unsigned with alg
                // none, whereas the real service signs id tokens with its published keys.
                var idToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                    issuer: $"{request.Scheme}://{request.Host}/azure-login/{tenantId}/v2.0",
                    audience: form["client_id"],
                    claims: [new Claim("tid", tenantId), new Claim("oid", account.Oid), new Claim("sub", account.Oid),
                             new Claim("preferred_username", account.Email), new Claim("name", account.Name)],
                    expires: DateTime.UtcNow.AddHours(1)));
                return Results.Json(new Dictionary<string, object>
                {
                    ["token_type"] = "Bearer",
                    ["scope"] = form["scope"].ToString(),
                    ["expires_in"] = 3600,
                    ["access_token"] = accessToken,
                    ["refresh_token"] = refreshToken,
                    ["id_token"] = idToken
                });
            }
        });
    }

    private static IResult Error(string error, string description) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: StatusCodes.Status400BadRequest);
}
