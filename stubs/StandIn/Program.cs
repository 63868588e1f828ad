// Stand-in for every outside server App.Local calls; each server is one file beside this one.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StandIn;

public static class StandInProgram
{
    /// <summary>The same JSON settings as App.Local: web defaults (camelCase) and enums as strings.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the stand-in on http://127.0.0.1:5180 (or --urls) without starting it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5180");
        }
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<Cloud>();
        builder.Services.AddSingleton<AzureDirectory>();
        var app = builder.Build();

        // One Map line per stand-in file.
        app.MapSignIn();
        app.MapCloud();
        app.MapAzureLogin();
        app.MapResourceManager();
        app.MapSupabase();
        app.MapGitHost();
        app.MapResourceManagerEnvs();
        app.MapPackageSearch();
        app.MapShadcnRegistry();

        return app;
    }
}
