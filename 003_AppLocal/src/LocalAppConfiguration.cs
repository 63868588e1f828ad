namespace App.Local;

/// <summary>
/// Settings of App.Local, bound at start from the "LocalAppConfiguration" section of appsettings.json
/// (command line and environment variables may override any of them). One shared instance;
/// <see cref="Current"/> holds it for the static helpers.
/// </summary>
public class LocalAppConfiguration
{
    public static LocalAppConfiguration Current { get; set; } = new();

    // Outside servers (all point at the stand-in by default).
    public string CloudBaseUrl { get; set; } = "http://127.0.0.1:5180";
    public string GiteaHostUrl { get; set; } = "http://127.0.0.1:5180";
    public string SupabaseApiBaseUrl { get; set; } = "http://127.0.0.1:5180";
    public string AzureLoginBaseUrl { get; set; } = "http://127.0.0.1:5180";
    public string AzureResourceManagerUrl { get; set; } = "http://127.0.0.1:5180";
    public string NpmRegistryUrl { get; set; } = "http://127.0.0.1:5180";
    public string NpmSearchUrl { get; set; } = "http://127.0.0.1:5180";
    public string NugetSearchUrl { get; set; } = "http://127.0.0.1:5180";
    public string ShadcnRegistryUrl { get; set; } = "http://127.0.0.1:5180/shadcn/r";

    // Local folders.
    public string ProjectsRootPath { get; set; } = "";
    public string LocalDataPath { get; set; } = "";
    public string StarterKitPath { get; set; } = "";
    public string DesktopStarterKitPath { get; set; } = "";

    // Azure sign-in.
    public string? AzureOAuthClientId { get; set; }
    public string? AzureOAuthRedirectUri { get; set; }
}
