// Stands in for the Supabase Management API (v1) under /supabase: organizations (list, create) and the
// projects calls App.Local makes (list, create, read, API keys, PostgREST config, auth URLs, delete).
// Every personal access token of the form "sbp_..." is one account, owning the organizations it creates.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>
/// Keeps organizations and projects in lists owned by the MapSupabase closure behind one lock, so
/// they last only while the app runs. Legacy anon and service_role keys and the JWT secret are
/// random hex strings here, while the real service issues those legacy keys as JWTs signed with the
/// project's JWT secret, so callers cannot decode or verify them. The real service also takes
/// minutes to provision a project that this stub activates on its next read.
/// </summary>
public static class Supabase
{
    private record Organization(string Id, string Name, string Pat);

    private class Project
    {
        public string Ref = "", Name = "", OrganizationId = "", Region = "", Status = "COMING_UP", SiteUrl = "", UriAllowList = "";
        public string AnonKey = Key("anon"), ServiceRoleKey = Key("service"), PublishableKey = Key("sb_publishable_"), SecretKey = Key("sb_secret_"), JwtSecret = Key("");
    }

    public static void MapSupabase(this WebApplication app)
    {
        var sync = new object();
        var organizations = new List<Organization>();
        var projects = new Dictionary<string, Project>();
        var api = app.MapGroup("/supabase/v1");

        string? PatOf(HttpContext c)
        {
            var header = c.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer sbp_", StringComparison.Ordinal) ? header[7..] : null;
        }
        Project? Owned(string pat, string projectRef) =>
            projects.TryGetValue(projectRef, out var p) && organizations.Any(o => o.Id == p.OrganizationId && o.Pat == pat) ? p : null;
        // The Postgres version is fixed at 15.8 for every project, while the real service reports
        // each project's actual version.
        object Describe(Project p) => new
        {
            id = p.Ref, organization_id = p.OrganizationId, name = p.Name, region = p.Region, status = p.Status,
            database = new { host = $"db.{p.Ref}.supabase.co", version = "15.8" }
        };
        IResult Unauthorized() => Results.Json(new { message = "Unauthorized" }, statusCode: 401);
        IResult NotFound() => Results.Json(new { message = "Not found" }, statusCode: 404);

        api.MapGet("/organizations", (HttpContext c) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            lock (sync) return Results.Json(organizations.Where(o => o.Pat == pat).Select(o => new { id = o.Id, name = o.Name }).ToList());
        });

        api.MapPost("/organizations", (HttpContext c, JsonObject body) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            var name = (string?)body["name"];
            if (string.IsNullOrWhiteSpace(name)) return Results.Json(new { message = "name is required" }, statusCode: 400);
            lock (sync)
            {
                var org = new Organization(Slug(), name.Trim(), pat);
                organizations.Add(org);
                return Results.Json(new { id = org.Id, name = org.Name }, statusCode: 201);
            }
        });

        api.MapGet("/projects", (HttpContext c) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            lock (sync) return Results.Json(projects.Values.Where(p => Owned(pat, p.Ref) != null).Select(Describe).ToList());
        });

        api.MapPost("/projects", (HttpContext c, JsonObject body) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            var name = (string?)body["name"];
            var orgId = (string?)body["organization_id"];
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty((string?)body["db_pass"]) || string.IsNullOrWhiteSpace((string?)body["region"]))
                return Results.Json(new { message = "name, db_pass and region are required" }, statusCode: 400);
            lock (sync)
            {
                if (!organizations.Any(o => o.Id == orgId && o.Pat == pat)) return NotFound();
                var project = new Project { Ref = Slug(), Name = name, OrganizationId = orgId!, Region = (string)body["region"]! };
                projects[project.Ref] = project;
                return Results.Json(Describe(project), statusCode: 201);
            }
        });

        // A new project comes up by the time it is read again.
        api.MapGet("/projects/{projectRef}", (HttpContext c, string projectRef) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            lock (sync)
            {
                if (Owned(pat, projectRef) is not { } p) return NotFound();
                var answer = Results.Json(Describe(p));
                p.Status = "ACTIVE_HEALTHY";
                return answer;
            }
        });

        api.MapGet("/projects/{projectRef}/api-keys", (HttpContext c, string projectRef) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            lock (sync)
            {
                if (Owned(pat, projectRef) is not { } p) return NotFound();
                return Results.Json(new[]
                {
                    new { name = "anon", api_key = p.AnonKey, type = "legacy" },
                    new { name = "service_role", api_key = p.ServiceRoleKey, type = "legacy" },
                    new { name = "default", api_key = p.PublishableKey, type = "publishable" },
                    new { name = "default", api_key = p.SecretKey, type = "secret" }
                });
            }
        });

        api.MapGet("/projects/{projectRef}/postgrest", (HttpContext c, string projectRef) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            lock (sync) return Owned(pat, projectRef) is { } p ? Results.Json(new { db_schema = "public", max_rows = 1000, jwt_secret = p.JwtSecret }) : NotFound();
        });

        api.MapPatch("/projects/{projectRef}/config/auth", (HttpContext c, string projectRef, JsonObject body) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            lock (sync)
            {
                if (Owned(pat, projectRef) is not { } p) return NotFound();
                p.SiteUrl = (string?)body["site_url"] ?? p.SiteUrl;
                p.UriAllowList = (string?)body["uri_allow_list"] ?? p.UriAllowList;
                return Results.Json(new { site_url = p.SiteUrl, uri_allow_list = p.UriAllowList });
            }
        });

        api.MapDelete("/projects/{projectRef}", (HttpContext c, string projectRef) =>
        {
            if (PatOf(c) is not { } pat) return Unauthorized();
            lock (sync)
            {
                if (Owned(pat, projectRef) is not { } p) return NotFound();
                projects.Remove(projectRef);
                return Results.Json(new { id = p.Ref, @ref = p.Ref, name = p.Name });
            }
        });
    }

    private static string Slug() => new(RandomNumberGenerator.GetItems<char>("abcdefghijklmnopqrstuvwxyz", 20));

    private static string Key(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
