using System.Text.Json;
using System.Text.Json.Serialization;
using App.ServiceInvoker.Interfaces;

var builder = WebApplication.CreateBuilder(args);
var managers = typeof(Program).Assembly.GetTypes()
    .Where(t => typeof(IManagerService).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList();
managers.ForEach(m => builder.Services.AddScoped(m));
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
// Property names as written in C#, as the generated react-app/src/api types name them.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = null, Converters = { new JsonStringEnumConverter() } };

var app = builder.Build();
app.UseCors();
// POST /api/{Manager}/{Method}: the body is the method's single request object, the answer its result.
app.MapPost("/api/{manager}/{method}", async (string manager, string method, HttpContext ctx) =>
{
    var type = managers.FirstOrDefault(t => t.Name == manager);
    var info = type?.GetMethod(method);
    if (type is null || info is null) return Results.NotFound();
    var parameters = info.GetParameters();
    var args = parameters.Length == 0 ? [] : new[] { await JsonSerializer.DeserializeAsync(ctx.Request.Body, parameters[0].ParameterType, json) };
    var result = info.Invoke(ctx.RequestServices.GetRequiredService(type), args);
    if (result is Task task)
    {
        await task;
        result = info.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
    }
    return result is null ? Results.NoContent() : Results.Json(result, json);
});
app.Run();
