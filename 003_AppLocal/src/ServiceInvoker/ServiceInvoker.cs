/*
 * Serves every manager call through one POST route: a table of "Manager/Method" to method is built
 * once by reflection when the route is mapped, and each request then reads the bearer token into
 * the shared user context, turns the body into the method's single argument, and calls the manager
 * resolved from the request's services. The result is written as JSON, as an empty 204, or as
 * NDJSON lines for a stream. A call record is filled in along the way and handed to the insights
 * logger in the finally block, whatever the outcome.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto;

namespace App.ServiceInvoker;

/// <summary>The JSON settings of every call, on both sides: web defaults (camelCase) and enums as strings.</summary>
public static class JsonDefaults
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read, so
    /// {"name":"x"} binds to Name; the enum converter writes enum values by member name instead of
    /// number.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}

/// <summary>
/// Routes POST /api/{Manager}/{Method} to the public methods of the managers (classes implementing
/// <see cref="IManagerService"/>): the body is the method's single DTO, the answer its result as JSON
/// (a plain Task answers 204, an IAsyncEnumerable answers NDJSON, one line per item). The bearer token's
/// claims fill <see cref="LocalUserContextService"/>; each call's record goes to <see cref="IInsightsLogger"/>.
/// </summary>
public static class ServiceInvokerEndpoints
{
    public static IEndpointRouteBuilder MapServiceInvoker(this IEndpointRouteBuilder app, Assembly assembly)
    {
        // Keys are compared ignoring case, so /api/projectmanager/list reaches
        // ProjectManager.List.
        var routes = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var manager in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IManagerService).IsAssignableFrom(t)))
        {
            foreach (var method in manager.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Accessors (special names), InternalOnly methods and methods with two or more
                // parameters get no route; overloads share one key, and TryAdd keeps whichever is
                // enumerated first.
                if (!method.IsSpecialName && method.GetCustomAttribute<InternalOnlyAttribute>() == null && method.GetParameters().Length <= 1)
                {
                    routes.TryAdd($"{manager.Name}/{method.Name}", method);
                }
            }
        }

        // An unknown manager and method pair answers 404 with a JSON error body and never reaches
        // InvokeAsync, so it leaves no call record.
        app.MapPost("/api/{manager}/{method}", (HttpContext context, string manager, string method) =>
            routes.TryGetValue($"{manager}/{method}", out var target)
                ? InvokeAsync(context, target)
                : WriteErrorAsync(context, StatusCodes.Status404NotFound, $"No handler {manager}.{method}."));
        return app;
    }

    private static async Task InvokeAsync(HttpContext context, MethodInfo method)
    {
        var user = context.RequestServices.GetRequiredService<LocalUserContextService>();
        // Must run before the record is built, because the record reads UserId and UserEmail from
        // the context this fills.
        SetUser(user, context.Request.Headers.Authorization.ToString());
        var record = new LogInvocationRequestDto
        {
            UserId = user.UserId?.ToString(),
            UserEmail = user.UserEmail,
            ManagerName = method.DeclaringType!.Name,
            MethodName = method.Name,
            TraceId = context.TraceIdentifier,
            RequestHeaders = context.Request.Headers.Where(h => h.Key != "Authorization").ToDictionary(h => h.Key, h => h.Value.ToString()),
            ResponseTypeName = (method.ReturnType.IsGenericType ? method.ReturnType.GetGenericArguments()[0] : method.ReturnType).Name,
            Service = "App.Local"
        };

        try
        {
            // Checked before the body is read, so a call without a user never reaches the manager
            // and answers 401.
            if (method.GetCustomAttribute<RequireAuthenticatedAttribute>() != null && user.UserId == null)
            {
                record.ErrorMessage = "Not signed in.";
                await WriteErrorAsync(context, StatusCodes.Status401Unauthorized, record.ErrorMessage);
                return;
            }

            var arguments = Array.Empty<object?>();
            var parameters = method.GetParameters();
            if (parameters.Length == 1)
            {
                record.ParameterTypeName = parameters[0].ParameterType.Name;
                record.ParameterJson = await new StreamReader(context.Request.Body).ReadToEndAsync();
                // An empty or whitespace body passes null as the argument; malformed JSON throws
                // here and is answered as a 500 below.
                arguments = new[] { string.IsNullOrWhiteSpace(record.ParameterJson) ? null : JsonSerializer.Deserialize(record.ParameterJson, parameters[0].ParameterType, JsonDefaults.Options) };
            }

            // The manager comes from the request scope, so it must be registered (Program scans it
            // as scoped); if it is not, this throws and the call answers 500.
            var target = context.RequestServices.GetRequiredService(method.DeclaringType!);
            object? result;
            try
            {
                result = method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrowing the inner exception lets the catch below record the manager's own
                // message instead of the reflection wrapper's.
                throw ex.InnerException;
            }

            var streamType = method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>)
                ? method.ReturnType.GetGenericArguments()[0]
                : null;
            if (streamType != null)
            {
                record.IsStreaming = true;
                // StreamAsync is generic, so it is closed over the item type here to enumerate the
                // stream with its real type.
                var stream = typeof(ServiceInvokerEndpoints).GetMethod(nameof(StreamAsync), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(streamType);
                await (Task)stream.Invoke(null, new[] { context, result })!;
            }
            else
            {
                if (result is Task task)
                {
                    await task;
                    // The awaited result is read by reflection because T is unknown here; a
                    // non-generic Task leaves null.
                    result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
                }

                // A void or plain Task method answers 204 with no body, and ResponseBodyJson stays
                // null.
                if (method.ReturnType == typeof(Task) || method.ReturnType == typeof(void))
                {
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                }
                else
                {
                    record.ResponseBodyJson = JsonSerializer.Serialize(result, JsonDefaults.Options);
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(record.ResponseBodyJson);
                }
            }
            record.Success = true;
        }
        catch (Exception ex)
        {
            record.ErrorMessage = ex.Message;
            // Once a stream has written lines the status can no longer change, so the error is
            // added as one more NDJSON line, {"error":"..."}.
            if (!context.Response.HasStarted)
            {
                await WriteErrorAsync(context, StatusCodes.Status500InternalServerError, ex.Message);
            }
            else
            {
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { error = ex.Message }, JsonDefaults.Options) + "\n");
            }
        }
        finally
        {
            // The finally block runs on success, on 401 and on failure, so every routed call
            // produces a record.
            record.ResponseTimestampUtc = DateTime.UtcNow;
            try
            {
                // Resolved from the request scope, where Program maps IInsightsLogger to
                // LocalInsightsManager.
                await context.RequestServices.GetRequiredService<IInsightsLogger>().LogInvocation(record);
            }
            catch
            {
                // Logging never fails the call.
            }
        }
    }

    private static async Task StreamAsync<T>(HttpContext context, IAsyncEnumerable<T> items)
    {
        context.Response.ContentType = "application/x-ndjson";
        await foreach (var item in items.WithCancellation(context.RequestAborted))
        {
            await context.Response.WriteAsync(JsonSerializer.Serialize(item, JsonDefaults.Options) + "\n");
            // Flushing after each item lets the client read every line as soon as it is produced.
            await context.Response.Body.FlushAsync();
        }
    }

    /// <summary>Fills the user from the bearer token's claims (sub, email, name); the signature is not checked.</summary>
    private static void SetUser(LocalUserContextService user, string authorization)
    {
        // "Bearer " is 7 characters; a missing prefix gives an empty token, no claims, and every
        // user field cleared, so values from an earlier call in the same flow do not carry over.
        var token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization[7..].Trim() : "";
        var handler = new JwtSecurityTokenHandler();
        var claims = handler.CanReadToken(token) ? handler.ReadJwtToken(token).Claims.ToList() : new();
        // The token is kept only when it yielded at least one claim.
        user.AccessToken = claims.Count > 0 ? token : null;
        // A sub that is not a GUID leaves UserId null, so RequireAuthenticated methods then answer
        // 401.
        user.UserId = Guid.TryParse(claims.FirstOrDefault(c => c.Type == "sub")?.Value, out var id) ? id : null;
        user.UserEmail = claims.FirstOrDefault(c => c.Type == "email")?.Value ?? "";
        user.UserName = claims.FirstOrDefault(c => c.Type == "name")?.Value ?? "";
    }

    private static async Task WriteErrorAsync(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(new { error = message }, JsonDefaults.Options);
    }
}
