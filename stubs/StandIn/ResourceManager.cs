// Stands in for Azure Resource Manager (the root of the stand-in): GET /tenants and GET /subscriptions
// for the account and tenant of the bearer token that AzureLogin.cs issued. The accounts, tenants
// and subscriptions are the AzureDirectory's.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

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
                // state is always Enabled and authorizationSource always RoleBased, and no
                // subscriptionPolicies are sent, whereas Resource Manager reports each
                // subscription's own values.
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

// Resource Manager for environments: the Microsoft.Authorization permissions of the signed-in account
// (owner, unless a test made a subscription read-only), resource provider registration, resource
// groups, and the Microsoft.Web plans, web apps and Static Web Apps (with publishing profile, secrets,
// builds and app settings) created, read and deleted under them. Write calls answer at once.
public static class ResourceManagerEnvs
{
    // Providers, permissions, resource groups and the Microsoft.Web resources (plans, web apps, Static
    // Web Apps) of each subscription, kept as the JSON Resource Manager answers, keyed by lower-cased id.
    public sealed class ArmStore
    {
        public readonly object Lock = new();
        public Dictionary<string, JsonObject> Resources { get; } = new();
        public HashSet<string> RegisteredProviders { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Subscriptions where the user may only read (set by a test's own call); elsewhere the user owns it.</summary>
        public HashSet<string> ReadOnlySubscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Dictionary<string, string>> AppSettings { get; } = new();
        public Dictionary<string, string> Secrets { get; } = new();
    }

    public static readonly ArmStore Arm = new();
    private static AzureDirectory _directory = null!;

    /// <summary>Null when the token is good for the subscription's tenant; otherwise the answer Resource Manager gives.</summary>
    private static IResult? Denied(HttpContext context, string sub)
    {
        if (_directory.Authenticate(context) is not { } grant) return ResourceManager.Unauthorized();
        lock (_directory.Lock)
        {
            return _directory.Subscriptions.TryGetValue(sub, out var s) && s.TenantId == grant.TenantId
                ? null
                : ArmError(404, "SubscriptionNotFound", $"The subscription '{sub}' could not be found.");
        }
    }

    private static IResult ArmError(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    public static void MapResourceManagerEnvs(this WebApplication app)
    {
        _directory = app.Services.GetRequiredService<AzureDirectory>();
        app.MapGet("/subscriptions/{sub}/providers/Microsoft.Authorization/permissions", (HttpContext http, string sub) =>
        {
            if (Denied(http, sub) is { } denied) return denied;
            lock (Arm.Lock)
            {
                var actions = Arm.ReadOnlySubscriptions.Contains(sub) ? new[] { "*/read" } : new[] { "*" };
                return Results.Json(new { value = new[] { new { actions, notActions = Array.Empty<string>() } } });
            }
        });
        app.MapGet("/subscriptions/{sub}/providers/{ns}", (HttpContext http, string sub, string ns) => Denied(http, sub) ?? Results.Json(Provider(sub, ns)));
        app.MapPost("/subscriptions/{sub}/providers/{ns}/register", (HttpContext http, string sub, string ns) =>
        {
            if (Denied(http, sub) is { } denied) return denied;
            // Registration completes at once; Resource Manager first answers with
            // registrationState Registering and only later reports Registered.
            lock (Arm.Lock) Arm.RegisteredProviders.Add($"{sub}/{ns}");
            return Results.Json(Provider(sub, ns));
        });
        app.MapMethods("/subscriptions/{sub}/resourcegroups/{rg}", ["PUT", "GET", "DELETE"], async (HttpContext http, string sub, string rg) =>
        {
            if (Denied(http, sub) is { } denied) return denied;
            var id = $"/subscriptions/{sub}/resourceGroups/{rg}";
            var key = id.ToLowerInvariant();
            var body = http.Request.Method == "PUT" ? JsonNode.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync())!.AsObject() : null;
            lock (Arm.Lock)
            {
                switch (http.Request.Method)
                {
                    case "PUT":
                        // A PUT on an existing group returns it unchanged with 200, and a new
                        // group also gets 200; Resource Manager updates the group's tags and
                        // answers 201 when it creates one.
                        if (!Arm.Resources.TryGetValue(key, out var group))
                        {
                            group = new JsonObject { ["id"] = id, ["name"] = rg, ["type"] = "Microsoft.Resources/resourceGroups", ["location"] = Location(body!), ["properties"] = new JsonObject { ["provisioningState"] = "Succeeded" } };
                            Arm.Resources[key] = group;
                        }
                        return Results.Json(group);
                    case "GET":
                        return Arm.Resources.TryGetValue(key, out var found) ? Results.Json(found) : ArmError(404, "ResourceGroupNotFound", $"Resource group '{rg}' could not be found.");
                    default:
                        if (!Arm.Resources.ContainsKey(key)) return Results.StatusCode(204);
                        foreach (var k in Arm.Resources.Keys.Where(k => k == key || k.StartsWith(key + "/")).ToList()) Arm.Resources.Remove(k);
                        return Results.Ok();
                }
            }
        });
        app.MapMethods("/subscriptions/{sub}/resourceGroups/{rg}/providers/Microsoft.Web/{**path}", ["PUT", "GET", "DELETE", "POST"], async (HttpContext http, string sub, string rg, string path) =>
        {
            if (Denied(http, sub) is { } denied) return denied;
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            lock (Arm.Lock) return WebRequest(http.Request.Method, sub, rg, path, string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject);
        });
    }

    private static object Provider(string sub, string ns)
    {
        lock (Arm.Lock)
        {
            return new { id = $"/subscriptions/{sub}/providers/{ns}", @namespace = ns, registrationState = Arm.RegisteredProviders.Contains($"{sub}/{ns}") ? "Registered" : "NotRegistered" };
        }
    }

    private static string Location(JsonObject body) => (string?)body["location"] ?? "centralus";

    /// <summary>Microsoft.Web/{staticSites|serverfarms|sites}/{name}[/action...] under a resource group.</summary>
    private static IResult WebRequest(string method, string sub, string rg, string path, JsonObject? body)
    {
        var parts = path.Split('/');
        var groupKey = $"/subscriptions/{sub}/resourcegroups/{rg}".ToLowerInvariant();
        if (!Arm.Resources.ContainsKey(groupKey)) return ArmError(404, "ResourceGroupNotFound", $"Resource group '{rg}' could not be found.");
        if (!Arm.RegisteredProviders.Contains($"{sub}/Microsoft.Web")) return ArmError(409, "MissingSubscriptionRegistration", "The subscription is not registered to use namespace 'Microsoft.Web'.");
        if (parts.Length < 2) return ArmError(400, "InvalidResourceType", path);
        var (type, name) = (parts[0], parts[1]);
        var id = $"/subscriptions/{sub}/resourceGroups/{rg}/providers/Microsoft.Web/{type}/{name}";
        var key = id.ToLowerInvariant();
        Arm.Resources.TryGetValue(key, out var resource);
        var action = string.Join('/', parts.Skip(2));

        if (action.Length > 0)
        {
            if (resource is null) return ArmError(404, "ResourceNotFound", $"The Resource 'Microsoft.Web/{type}/{name}' was not found.");
            // Actions match whatever the HTTP method; Resource Manager takes listsecrets,
            // publishxml and config/appsettings/list only as POST and config/appsettings as PUT.
            switch (action.ToLowerInvariant())
            {
                case "listsecrets":
                    return Results.Json(new { properties = new { apiKey = Arm.Secrets[key] } });
                case "publishxml":
                    var host = (string?)resource["properties"]?["defaultHostName"];
                    // One Web Deploy profile only; Resource Manager's publishing profile also
                    // lists FTP profiles.
                    return Results.Text($"<publishData><publishProfile profileName=\"{name} - Web Deploy\" publishMethod=\"MSDeploy\" publishUrl=\"{name}.scm.azurewebsites.net:443\" msdeploySite=\"{name}\" userName=\"${name}\" userPWD=\"{Arm.Secrets[key]}\" destinationAppUrl=\"https://{host}\" /></publishData>", "application/xml");
                case "config/appsettings/list":
                    return Results.Json(new { properties = Arm.AppSettings[key] });
                case "config/appsettings":
                    Arm.AppSettings[key] = body?["properties"]?.AsObject().ToDictionary(p => p.Key, p => p.Value?.ToString() ?? "") ?? new();
                    return Results.Json(new { properties = Arm.AppSettings[key] });
            }
            // staticSites/{name}/builds/{env} and sites/{name}/slots/{slot}: only "default" builds exist here.
            if (type.Equals("staticSites", StringComparison.OrdinalIgnoreCase) && parts.Length == 4 && parts[2] == "builds" && parts[3] == "default" && method != "DELETE")
                return Results.Json(new { id = $"{id}/builds/default", name = "default", properties = new { hostname = (string?)resource["properties"]?["defaultHostname"] } });
            return ArmError(404, "ResourceNotFound", $"'{path}' was not found.");
        }

        switch (method)
        {
            case "GET":
                return resource is null ? ArmError(404, "ResourceNotFound", $"The Resource 'Microsoft.Web/{type}/{name}' under resource group '{rg}' was not found.") : Results.Json(resource);
            case "DELETE":
                if (resource is null) return Results.StatusCode(204);
                if (type.Equals("serverfarms", StringComparison.OrdinalIgnoreCase) &&
                    Arm.Resources.Values.Any(r => string.Equals((string?)r["properties"]?["serverFarmId"], id, StringComparison.OrdinalIgnoreCase)))
                    return ArmError(409, "Conflict", $"Server farm '{name}' cannot be deleted because it has web app(s) assigned to it.");
                Arm.Resources.Remove(key);
                Arm.AppSettings.Remove(key);
                Arm.Secrets.Remove(key);
                return Results.Ok();
            case "PUT":
                return PutWebResource(sub, type, name, id, key, resource, body!);
            default:
                return ArmError(405, "MethodNotAllowed", method);
        }
    }

    /// <summary>
    /// Only these plan SKUs are accepted; Resource Manager also takes others such as S1 or P1v2,
    /// which here give InvalidSku.
    /// </summary>
    private static readonly Dictionary<string, string> PlanTiers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["F1"] = "Free", ["B1"] = "Basic", ["B2"] = "Basic", ["B3"] = "Basic",
        ["P0v3"] = "PremiumV3", ["P1v3"] = "PremiumV3", ["P2v3"] = "PremiumV3", ["P3v3"] = "PremiumV3"
    };

    private static IResult PutWebResource(string sub, string type, string name, string id, string key, JsonObject? existing, JsonObject body)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9-]{0,58}[A-Za-z0-9]$"))
            return ArmError(400, "InvalidResourceName", $"The resource name '{name}' is invalid: use 2-60 letters, digits and hyphens.");
        var location = Location(body);
        var sku = body["sku"] as JsonObject;
        var json = new JsonObject { ["id"] = id, ["name"] = name, ["location"] = location };
        switch (type.ToLowerInvariant())
        {
            case "serverfarms":
                var skuName = (string?)sku?["name"] ?? "F1";
                if (!PlanTiers.TryGetValue(skuName, out var tier)) return ArmError(400, "InvalidSku", $"The SKU '{skuName}' is not valid.");
                // One Free Linux plan per subscription and region.
                if (tier == "Free" && Arm.Resources.Any(r => r.Key != key && r.Key.StartsWith($"/subscriptions/{sub}/".ToLowerInvariant()) && r.Key.Contains("/microsoft.web/serverfarms/")
                        && (string?)r.Value["sku"]?["tier"] == "Free" && (string?)r.Value["location"] == location))
                    return ArmError(409, "Conflict", "The maximum number of Free Linux app service plans allowed in a Subscription is 1.");
                json["type"] = "Microsoft.Web/serverfarms";
                json["kind"] = (string?)body["kind"] ?? "linux";
                json["sku"] = new JsonObject { ["name"] = skuName, ["tier"] = tier };
                json["properties"] = new JsonObject { ["reserved"] = (bool?)body["properties"]?["reserved"] ?? false, ["status"] = "Ready" };
                break;
            case "staticsites":
                var swaSku = (string?)sku?["name"] ?? "Free";
                if (swaSku is not ("Free" or "Standard")) return ArmError(400, "InvalidSku", $"The SKU '{swaSku}' is not valid.");
                json["type"] = "Microsoft.Web/staticSites";
                json["sku"] = new JsonObject { ["name"] = swaSku, ["tier"] = swaSku };
                json["properties"] = new JsonObject { ["defaultHostname"] = (string?)existing?["properties"]?["defaultHostname"] ?? $"{name.ToLowerInvariant()}-{Guid.NewGuid().ToString("N")[..8]}.azurestaticapps.net" };
                Arm.Secrets.TryAdd(key, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant());
                break;
            case "sites":
                var farmId = (string?)body["properties"]?["serverFarmId"];
                if (farmId is null || !Arm.Resources.ContainsKey(farmId.ToLowerInvariant()))
                    return ArmError(404, "ServerFarmNotFound", $"The server farm '{farmId}' was not found.");
                json["type"] = "Microsoft.Web/sites";
                // kind is fixed whatever the body asks, and the identity gets a new principalId
                // but no tenantId, which Resource Manager also returns for a system-assigned
                // identity.
                json["kind"] = "app,linux";
                if (body["identity"] is JsonObject identity)
                    json["identity"] = new JsonObject { ["type"] = (string?)identity["type"], ["principalId"] = Guid.NewGuid().ToString() };
                json["properties"] = new JsonObject
                {
                    ["serverFarmId"] = farmId,
                    ["defaultHostName"] = $"{name.ToLowerInvariant()}.azurewebsites.net",
                    ["siteConfig"] = body["properties"]?["siteConfig"]?.DeepClone()
                };
                Arm.AppSettings.TryAdd(key, new());
                Arm.Secrets.TryAdd(key, Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)));
                break;
            default:
                return ArmError(400, "InvalidResourceType", type);
        }
        Arm.Resources[key] = json;
        return Results.Json(json, statusCode: existing is null ? 201 : 200);
    }
}
