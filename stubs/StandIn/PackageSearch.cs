// Stands in for the package registries' search services, which are not reachable here, and relays the
// npm registry's package documents (which are):
//   GET /npm/-/v1/search?text=&size=   npm search: package names this machine has seen (npm's cache index,
//                                      the global node_modules) plus the exact name, each described by the
//                                      registry's own document for its latest version
//   GET /npm/{name}                    the npm registry's package document, relayed
//   GET /nuget/query?q=&skip=&take=&prerelease=   NuGet v3 search over the local package folder
//                                      (NUGET_PACKAGES or ~/.nuget/packages), read from
//                                      each package's .nuspec
// The npm registry is the one npm itself is configured with (npm config get registry).
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StandIn;

public static class PackageSearch
{
    private static readonly HttpClient Http = new();
    private static readonly Lazy<string> NpmRegistry = new(() => RunNpm("config get registry").TrimEnd('/'));

    public static void MapPackageSearch(this WebApplication app)
    {
        app.MapGet("/npm/-/v1/search", async (string? text, int? size) =>
        {
            var query = (text ?? string.Empty).Trim().ToLowerInvariant();
            // Names come only from this machine's npm cache and global folder, not from the
            // registry's index, so a package never fetched here is found only by its exact name.
            var names = LocalNpmPackageNames().Where(n => n.Contains(query)).ToList();
            if (query.Length > 0 && !names.Contains(query)) names.Insert(0, query);
            var objects = new List<object>();
            foreach (var name in names.OrderBy(n => n == query ? 0 : n.StartsWith(query) ? 1 : 2).ThenBy(n => n.Length).ThenBy(n => n))
            {
                // The from paging parameter of npm search is not bound, so every request starts at
                // the first name.
                if (objects.Count >= (size ?? 20)) break;
                using var res = await Http.GetAsync($"{NpmRegistry.Value}/{name.Replace("/", "%2F")}/latest");
                if (!res.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                objects.Add(new { package = new { name, version = Str(root, "version"), description = Str(root, "description") } });
            }

            // total is only the number of objects returned and no object carries score or
            // searchScore, unlike the npm registry, which counts every match and scores each one.
            return Results.Json(new { objects, total = objects.Count });
        });

        app.MapGet("/npm/{**name}", async (string name, HttpRequest request) =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{NpmRegistry.Value}/{name.Replace("/", "%2F")}");
            req.Headers.TryAddWithoutValidation("Accept", request.Headers.Accept.ToString());
            using var res = await Http.SendAsync(req);
            return Results.Content(await res.Content.ReadAsStringAsync(), "application/json", statusCode: (int)res.StatusCode);
        });

        app.MapGet("/nuget/query", (string? q, int? skip, int? take, bool? prerelease) =>
        {
            var query = (q ?? string.Empty).Trim();
            var packages = NugetFolders()
                .Where(Directory.Exists)
                .SelectMany(Directory.EnumerateDirectories)
                .SelectMany(Directory.EnumerateDirectories)
                .Select(ReadNuspec)
                .OfType<(string Id, string Version, string Description, string Authors)>()
                .Where(p => prerelease == true || !p.Version.Contains('-'))
                .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(p => ParseVersion(p.Version)).ThenBy(p => !p.Version.Contains('-')).ToList())
                .Where(vs => query.Length == 0 || vs[^1].Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || vs[^1].Description.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(vs => vs[^1].Id.Equals(query, StringComparison.OrdinalIgnoreCase) ? 0
                    : vs[^1].Id.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1
                    : vs[^1].Id.Contains(query, StringComparison.OrdinalIgnoreCase) ? 2 : 3)
                .ThenBy(vs => vs[^1].Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var data = packages.Skip(skip ?? 0).Take(take ?? 20).Select(vs => new
            {
                id = vs[^1].Id,
                version = vs[^1].Version,
                description = vs[^1].Description,
                authors = vs[^1].Authors.Split(',', StringSplitOptions.TrimEntries),
                versions = vs.Select(v => new { version = v.Version, downloads = 0 }).DistinctBy(v => v.version),
                totalDownloads = 0
            });
            return Results.Json(new { totalHits = packages.Count, data });
        });
    }

    private static IEnumerable<string> NugetFolders() =>
        [Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages")];

    private static (string Id, string Version, string Description, string Authors)? ReadNuspec(string versionDir)
    {
        var nuspec = Directory.EnumerateFiles(versionDir, "*.nuspec").FirstOrDefault();
        if (nuspec == null) return null;
        var metadata = XDocument.Load(nuspec).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");
        string Get(string name) => metadata?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? string.Empty;
        return (Get("id"), Get("version"), Get("description"), Get("authors"));
    }

    private static Version ParseVersion(string version) =>
        Version.TryParse(version.Split('-', '+')[0], out var v) ? v : new Version(0, 0);

    /// <summary>Names of npm packages this machine has fetched or installed globally.</summary>
    private static IEnumerable<string> LocalNpmPackageNames()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        var index = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".npm", "_cacache", "index-v5");
        var key = new Regex("\"key\":\"make-fetch-happen:request-cache:" + Regex.Escape(NpmRegistry.Value) + "/([^\"/]+)\"");
        if (Directory.Exists(index))
        {
            foreach (var file in Directory.EnumerateFiles(index, "*", SearchOption.AllDirectories))
            {
                foreach (Match m in key.Matches(File.ReadAllText(file)))
                {
                    names.Add(Uri.UnescapeDataString(m.Groups[1].Value).ToLowerInvariant());
                }
            }
        }

        var globalRoot = RunNpm("root -g");
        if (Directory.Exists(globalRoot))
        {
            foreach (var dir in Directory.EnumerateDirectories(globalRoot))
            {
                var n = Path.GetFileName(dir);
                if (n.StartsWith('@')) names.UnionWith(Directory.EnumerateDirectories(dir).Select(d => n + "/" + Path.GetFileName(d)));
                else names.Add(n);
            }
        }

        return names;
    }

    private static string RunNpm(string arguments)
    {
        using var p = Process.Start(new ProcessStartInfo("npm", arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
