// Stands in for Azure Resource Manager (the root of the stand-in): GET /tenants and GET /subscriptions
// for the account and tenant of the bearer token that AzureLogin.cs issued. The accounts, tenants
// and subscriptions are the AzureDirectory's.
namespace StandIn;

public static class ResourceManager
{
    public static void MapResourceManager(this WebApplication app)
    {
        var directory = app.Services.GetRequiredService<AzureDirectory>();
        app.MapGet("/tenants", (HttpContext context) =>
        {
            if (directory.Authenticate(context) is not { } grant) return Unauthorized();
            lock (directory.Lock)
            {
                return Results.Json(new
                {
                    value = grant.Account.TenantIds.Select(id => directory.Tenants[id]).Select(t => new
                    {
                        id = $"/tenants/{t.TenantId}",
                        tenantId = t.TenantId,
                        tenantCategory = t.TenantId == grant.Account.HomeTenantId ? "Home" : "ProjectedBy",
                        countryCode = t.CountryCode,
                        displayName = t.DisplayName,
                        defaultDomain = t.DefaultDomain,
                        domains = new[] { t.DefaultDomain }
                    })
                });
            }
        });

        app.MapGet("/subscriptions", (HttpContext context) =>
        {
            if (directory.Authenticate(context) is not { } grant) return Unauthorized();
            lock (directory.Lock)
            {
                return Results.Json(new
                {
                    value = directory.Subscriptions.Values.Where(s => s.TenantId == grant.TenantId).Select(s => new
                    {
                        id = $"/subscriptions/{s.SubscriptionId}",
                        subscriptionId = s.SubscriptionId,
                        tenantId = s.TenantId,
                        displayName = s.DisplayName,
                        state = "Enabled",
                        authorizationSource = "RoleBased"
                    })
                });
            }
        });
    }

    public static IResult Unauthorized() => Results.Json(
        new { error = new { code = "InvalidAuthenticationToken", message = "The access token is missing, invalid or expired." } },
        statusCode: StatusCodes.Status401Unauthorized);
}
