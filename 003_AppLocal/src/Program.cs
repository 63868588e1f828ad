using System.Reflection;
using App.Local.Managers;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using App.ServiceInvoker.Interfaces;
using Azure.ResourceManager;
using Serilog;

namespace App.Local;

/// <summary>
/// Start of App.Local: the web host on http://127.0.0.1:5170 (or --urls), settings from
/// appsettings.json, every manager, engine and accessor registered, and the invoker mapped.
/// </summary>
public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the program without starting it (tests start it on a free port).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5170");
        }

        var config = builder.Configuration.GetSection("LocalAppConfiguration").Get<LocalAppConfiguration>() ?? new LocalAppConfiguration();
        config.ProjectsRootPath = ResolvePath(config.ProjectsRootPath);
        config.LocalDataPath = ResolvePath(config.LocalDataPath);
        config.StarterKitPath = ResolvePath(config.StarterKitPath);
        config.DesktopStarterKitPath = ResolvePath(config.DesktopStarterKitPath);
        LocalAppConfiguration.Current = config;

        Log.Logger = new LoggerConfiguration().MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning).WriteTo.Console().CreateLogger();
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(Log.Logger);

        // Scoped services reach the shared AppRunManager, and unused scanned types are never built.
        builder.Host.UseDefaultServiceProvider(o => { o.ValidateScopes = false; o.ValidateOnBuild = false; });
        var services = builder.Services;
        services.AddSingleton(config);
        services.AddSingleton<LocalUserContextService>();
        services.AddSingleton<LocalizerFactory>();
        services.AddHttpContextAccessor();
        services.AddHttpClient();
        services.AddHttpClient("Arm");
        services.AddSingleton(App.Local.Accessors.ArmPlainHttpEndpoint.Allow(new ArmClientOptions
        {
            Environment = new ArmEnvironment(new Uri(config.AzureResourceManagerUrl), config.AzureResourceManagerUrl.TrimEnd('/') + "/")
        }));

        // Every public class of the Managers, Engines and Accessors namespaces, one per request.
        var scanned = typeof(Program).Assembly.GetTypes().Where(t =>
            t is { IsClass: true, IsAbstract: false, IsPublic: true, IsGenericTypeDefinition: false, Namespace: not null } &&
            (t.Namespace == "App.Local.Managers" || t.Namespace == "App.Local.Accessors" ||
             t.Namespace == "App.Local.Engines" || t.Namespace.StartsWith("App.Local.Engines.")));
        foreach (var type in scanned)
        {
            services.AddScoped(type);
        }

        // Lifetimes that differ: the app runner keeps process state; the insights manager is also the logger.
        services.AddSingleton<AppRunManager>();
        services.AddScoped<IInsightsLogger>(sp => sp.GetRequiredService<LocalInsightsManager>());
        services.AddSingleton<App.Local.Accessors.RoslynAccessor>(); // holds the loaded solution for the session

        var app = builder.Build();
        app.MapServiceInvoker(typeof(Program).Assembly);
        return app;
    }

    /// <summary>Expands "~" and makes a relative path absolute against the program's folder.</summary>
    private static string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        if (path.StartsWith("~/"))
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
        }
        return Path.GetFullPath(path, AppContext.BaseDirectory);
    }
}
