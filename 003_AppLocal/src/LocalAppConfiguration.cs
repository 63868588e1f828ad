namespace App.Local;

/// <summary>
/// Settings of App.Local, bound at start from the "LocalAppConfiguration" section of appsettings.json
/// (command line and environment variables may override any of them). One shared instance;
/// <see cref="Current"/> holds it for the static helpers.
/// </summary>
public class LocalAppConfiguration
{
    public static LocalAppConfiguration Current { get; set; } = new();

    // Outside servers (appsettings.json points them at the stand-in).
    public string CloudBaseUrl { get; set; } = "";
    public string GiteaHostUrl { get; set; } = "";
    public string SupabaseApiBaseUrl { get; set; } = "";
    public string AzureLoginBaseUrl { get; set; } = "";
    public string AzureResourceManagerUrl { get; set; } = "";
    public string NpmRegistryUrl { get; set; } = "";
    public string NpmSearchUrl { get; set; } = "";
    public string NugetSearchUrl { get; set; } = "";
    public string ShadcnRegistryUrl { get; set; } = "";

    // Local folders.
    public string ProjectsRootPath { get; set; } = "";
    public string LocalDataPath { get; set; } = "";
    public string StarterKitPath { get; set; } = "";
    public string DesktopStarterKitPath { get; set; } = "";

    // Azure sign-in.
    public string? AzureOAuthClientId { get; set; }
    public string? AzureOAuthRedirectUri { get; set; }
}
