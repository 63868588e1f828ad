// Stands in for the git host (Gitea): the repository REST calls App.Local makes
// (POST /api/v1/orgs/{org}/repos, GET and DELETE /api/v1/repos/{owner}/{repo}) and git's smart HTTP
// for {host}/{owner}/{repo}.git, served by `git http-backend` from bare repositories on disk.
// Its host is http://127.0.0.1:5180/git (App.Local's GiteaHostUrl setting).
using System.Diagnostics;
using System.Text;

namespace StandIn;

public static class GitHost
{
    /// <summary>Folder holding the bare repositories as {owner}/{repo}.git.</summary>
    public static string Root { get; private set; } = "";

    public static string RepoPath(string owner, string repo) => Path.Combine(Root, owner.ToLowerInvariant(), repo.ToLowerInvariant() + ".git");

    public static bool DeleteRepo(string owner, string repo)
    {
        var path = RepoPath(owner, repo);
        if (!Directory.Exists(path)) return false;
        Directory.Delete(path, true);
        return true;
    }

    public static void MapGitHost(this WebApplication app)
    {
        Root = Path.Combine(Path.GetTempPath(), "standin-git", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        var root = Root;
        app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(root, true));
        var cloud = app.Services.GetRequiredService<Cloud>();
        // Basic auth with a git user and the password the cloud issued at sign-up; the user reaches the
        // repositories of the organisations of the workspaces they own.
        string? User(HttpRequest req, string owner)
        {
            var auth = req.Headers.Authorization.ToString();
            // Only Basic credentials are read here; Gitea also accepts an access token in the
            // Authorization header.
            if (!auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':', 2);
            lock (cloud.Lock)
            {
                var user = cloud.Users.Values.FirstOrDefault(u => string.Equals(u.GiteaUsername, pair[0], StringComparison.OrdinalIgnoreCase));
                var ok = user != null && pair.Length == 2 && cloud.GitPasswords.TryGetValue(pair[0], out var password) && password == pair[1] &&
                         cloud.Workspaces.Values.Any(w => string.Equals(w.GiteaOrgName, owner, StringComparison.OrdinalIgnoreCase) && cloud.WorkspaceOwners[w.WorkspaceId] == user.Id);
                return ok ? pair[0] : null;
            }
        }

        var git = app.MapGroup("/git");
        git.MapPost("/api/v1/orgs/{org}/repos", (string org, CreateRepoOption body, HttpRequest req) =>
        {
            if (User(req, org) is null) return Results.Unauthorized();
            var path = RepoPath(org, body.Name);
            if (string.IsNullOrWhiteSpace(body.Name)) return Results.UnprocessableEntity(new { message = "name is required" });
            if (Directory.Exists(path)) return Results.Conflict(new { message = "The repository with the same name already exists." });
            Git(Path.GetDirectoryName(path)!, "init", "--bare", "--initial-branch=main", path);
            Git(path, "config", "http.receivepack", "true");
            File.WriteAllText(Path.Combine(path, "description"), body.Description ?? "");
            return Results.Created($"/api/v1/repos/{org}/{body.Name}", RepoJson(req, org, body.Name));
        });
        git.MapGet("/api/v1/repos/{owner}/{repo}", (string owner, string repo, HttpRequest req) =>
            User(req, owner) is null ? Results.NotFound()
            : Directory.Exists(RepoPath(owner, repo)) ? Results.Ok(RepoJson(req, owner, repo)) : Results.NotFound());
        git.MapDelete("/api/v1/repos/{owner}/{repo}", (string owner, string repo, HttpRequest req) =>
            User(req, owner) is null ? Results.NotFound() : DeleteRepo(owner, repo) ? Results.NoContent() : Results.NotFound());

        git.MapMethods("/{owner}/{repo}.git/{**rest}", ["GET", "POST"], async (string owner, string repo, string? rest, HttpContext ctx) =>
        {
            var user = User(ctx.Request, owner);
            if (user is null)
            {
                ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"git\"";
                ctx.Response.StatusCode = 401;
                return;
            }
            if (!Directory.Exists(RepoPath(owner, repo))) { ctx.Response.StatusCode = 404; return; }
            await HttpBackend(ctx, $"/{owner.ToLowerInvariant()}/{repo.ToLowerInvariant()}.git/{rest}", user);
        });
    }

    public class CreateRepoOption
    {
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        /// <summary>
        /// Private is bound but never read: every repository is created the same way and RepoJson
        /// always reports it private, whereas Gitea makes a public repository when this is false.
        /// </summary>
        public bool Private { get; set; }
    }

    /// <summary>
    /// Only a handful of fields; Gitea's repository answer carries many more, such as id, html_url,
    /// ssh_url and permissions, which are missing here.
    /// </summary>
    private static object RepoJson(HttpRequest req, string owner, string repo) => new
    {
        name = repo,
        full_name = $"{owner}/{repo}",
        owner = new { login = owner, username = owner },
        description = File.ReadAllText(Path.Combine(RepoPath(owner, repo), "description")),
        clone_url = $"{req.Scheme}://{req.Host}/git/{owner}/{repo}.git",
        default_branch = "main",
        @private = true
    };

    private static void Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Directory.CreateDirectory(dir);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(p.StandardError.ReadToEnd());
    }

    /// <summary>Runs `git http-backend` as a CGI program for one request.</summary>
    private static async Task HttpBackend(HttpContext ctx, string pathInfo, string user)
    {
        var req = ctx.Request;
        var psi = new ProcessStartInfo("git", "http-backend")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.Environment["GIT_PROJECT_ROOT"] = Root;
        psi.Environment["GIT_HTTP_EXPORT_ALL"] = "1";
        psi.Environment["PATH_INFO"] = pathInfo;
        psi.Environment["QUERY_STRING"] = req.QueryString.HasValue ? req.QueryString.Value![1..] : "";
        psi.Environment["REQUEST_METHOD"] = req.Method;
        psi.Environment["CONTENT_TYPE"] = req.ContentType ?? "";
        psi.Environment["REMOTE_USER"] = user;
        psi.Environment["REMOTE_ADDR"] = "127.0.0.1";
        psi.Environment["HTTP_CONTENT_ENCODING"] = req.Headers.ContentEncoding.ToString();
        psi.Environment["GIT_PROTOCOL"] = req.Headers["Git-Protocol"].ToString();
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        await req.Body.CopyToAsync(p.StandardInput.BaseStream);
        p.StandardInput.Close();

        // CGI answer: header lines, a blank line, then the body.
        var output = p.StandardOutput.BaseStream;
        var line = new List<byte>();
        while (true)
        {
            var b = output.ReadByte();
            if (b < 0) break;
            if (b != '\n') { line.Add((byte)b); continue; }
            var text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            line.Clear();
            if (text.Length == 0) break;
            var colon = text.IndexOf(':');
            var name = text[..colon];
            var value = text[(colon + 1)..].Trim();
            if (name.Equals("Status", StringComparison.OrdinalIgnoreCase)) ctx.Response.StatusCode = int.Parse(value[..3]);
            else ctx.Response.Headers[name] = value;
        }
        await output.CopyToAsync(ctx.Response.Body);
        await p.WaitForExitAsync();
        await stderr;
    }
}
