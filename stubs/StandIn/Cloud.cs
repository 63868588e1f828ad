// Stands in for the product cloud: the managers and methods App.Local calls through
// CloudServiceAccessor (POST /api/{manager}/{method} with the user's bearer token), on an in-memory
// store. Its sign-in is SignIn.cs.
using System.Text.Json;
using Contracts.Dto;

namespace StandIn;

public static class CloudEndpoints
{
    public static void MapCloud(this WebApplication app)
        => app.MapPost("/api/{manager}/{method}", (HttpContext context, string manager, string method, Cloud cloud) => cloud.ServeAsync(context, manager, method));
}

/// <summary>
/// The cloud's store and handlers. Each branch keeps its store members and handlers inside its own
/// marked section below, and registers its handlers (with <see cref="On{TRequest}"/>) in its section's method.
/// Handlers run one at a time under <see cref="Lock"/>; a lookup that finds nothing answers null.
/// </summary>
public class Cloud
{
    private readonly Dictionary<string, Func<string, Guid?, object?>> _handlers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<Cloud> _log;

    public readonly object Lock = new();

    /// <summary>The cloud's users by id; sign-in issues tokens for these.</summary>
    public Dictionary<Guid, UserDto> Users { get; } = new();

    /// <summary>Managers whose calls answer 500, set only by a test's own call (a cloud failure).</summary>
    public HashSet<string> FailingManagers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Cloud(ILogger<Cloud> log)
    {
        _log = log;
        Insights();
        Azure();
        Projects();
        Tasks();
        Coding();
        Envs();
    }

    public UserDto AddUser(string email, string name)
    {
        var user = new UserDto { Id = Guid.NewGuid(), Email = email, Name = name };
        Users[user.Id] = user;
        return user;
    }

    /// <summary>Serves POST /api/{manager}/{method}: the handler gets the request DTO and the caller's user id (the token's sub).</summary>
    public void On<TRequest>(string manager, string method, Func<TRequest, Guid?, object?> handler)
        => _handlers[$"{manager}/{method}"] = (json, userId) => handler(JsonSerializer.Deserialize<TRequest>(json, StandInProgram.Json)!, userId);

    public async Task ServeAsync(HttpContext context, string manager, string method)
    {
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        var userId = SignIn.UserIdOf(context);
        _log.LogInformation("Cloud {Manager}.{Method} (user {UserId})", manager, method, userId);
        int status;
        object? result;
        try
        {
            lock (Lock)
            {
                if (!_handlers.TryGetValue($"{manager}/{method}", out var handler))
                {
                    throw new KeyNotFoundException($"The cloud has no {manager}.{method}.");
                }
                if (FailingManagers.Contains(manager))
                {
                    throw new InvalidOperationException($"{manager} is failing.");
                }
                result = handler(string.IsNullOrWhiteSpace(body) ? "null" : body, userId);
                status = StatusCodes.Status200OK;
            }
        }
        catch (Exception ex)
        {
            status = ex switch
            {
                KeyNotFoundException => StatusCodes.Status404NotFound,
                UnauthorizedAccessException => StatusCodes.Status401Unauthorized,
                _ => StatusCodes.Status500InternalServerError
            };
            result = new { error = ex.Message };
        }
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(result, StandInProgram.Json);
    }

    // ==== infra ====
    /// <summary>Every record InsightsManager.LogInvocation received.</summary>
    public List<LogInvocationRequestDto> Invocations { get; } = new();

    private void Insights()
    {
        On<LogInvocationRequestDto>("InsightsManager", "LogInvocation", (request, _) =>
        {
            Invocations.Add(request);
            return new OperationResultDto { Success = true };
        });
    }

    // ==== azure ====
    /// <summary>Workspaces by id; sign-up gives each new user one, with its own git organisation.</summary>
    public Dictionary<Guid, WorkspaceDto> Workspaces { get; } = new();

    /// <summary>The owner (user id) of each workspace.</summary>
    public Dictionary<Guid, Guid> WorkspaceOwners { get; } = new();

    /// <summary>Git host passwords by git user name, issued at sign-up.</summary>
    public Dictionary<string, string> GitPasswords { get; } = new(StringComparer.OrdinalIgnoreCase);

    private void Azure()
    {
        On<NewUserSignUpRequestDto>("UserManager", "CreateUserAsync", (request, _) =>
        {
            if (string.IsNullOrWhiteSpace(request.Email) || !request.Email.Contains('@'))
                throw new ArgumentException("A valid email is required.");
            if (Users.Values.Any(u => string.Equals(u.Email, request.Email, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A user with email {request.Email} already exists.");
            var user = AddUser(request.Email.Trim(), string.IsNullOrWhiteSpace(request.Name) ? request.Email.Trim() : request.Name.Trim());
            var gitName = new string(user.Email.Split('@')[0].ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            gitName = (gitName.Length == 0 ? "user" : gitName) + "-" + user.Id.ToString("N")[..6];
            user.GiteaUsername = gitName;
            var password = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18));
            GitPasswords[gitName] = password;
            var workspace = new WorkspaceDto { WorkspaceId = Guid.NewGuid(), WorkspaceName = $"{user.Name}'s workspace", GiteaOrgName = gitName + "-org", IsUserOwner = true };
            Workspaces[workspace.WorkspaceId] = workspace;
            WorkspaceOwners[workspace.WorkspaceId] = user.Id;
            return new CreateUserResponseDto { User = user, GiteaPassword = password };
        });

        On<UpdateMicrosoftAccountInfoRequestDto>("UserManager", "UpdateMicrosoftAccountInfoAsync", (request, userId) =>
        {
            if (userId == null || !Guid.TryParse(request.UserId, out var id) || id != userId)
                throw new UnauthorizedAccessException("Only the signed-in user can update their Microsoft account.");
            if (!Users.TryGetValue(id, out var user))
                return new OperationResultDto { Success = false, Message = "User not found." };
            user.MicrosoftId = request.MicrosoftId;
            return new OperationResultDto { Success = true };
        });
    }

    // ==== projects ====
    private void Projects()
    {
    }

    // ==== tasks ====
    private void Tasks()
    {
    }

    // ==== coding ====
    private void Coding()
    {
    }

    // ==== envs ====
    private void Envs()
    {
    }
}
