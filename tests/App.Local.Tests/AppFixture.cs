using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.ServiceInvoker;
using Microsoft.AspNetCore.Builder;
using StandIn;

namespace App.Local.Tests;

/// <summary>
/// Starts the stand-in and App.Local in this process on free loopback ports. Every outside URL setting
/// of appsettings.json is pointed at the stand-in, the projects root and data folder at a temp folder.
/// Tests join with [Collection("App")] and take the fixture in their constructor.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public WebApplication StandIn { get; private set; } = null!;
    public WebApplication App { get; private set; } = null!;
    public HttpClient Http { get; } = new();
    public string TempRoot { get; } = Path.Combine(Path.GetTempPath(), "app-local-tests-" + Guid.NewGuid().ToString("N"));
    public string ProjectsRoot => Path.Combine(TempRoot, "projects");
    public string DataRoot => Path.Combine(TempRoot, "data");

    /// <summary>The stand-in cloud's store; a test may read it or set it up directly.</summary>
    public Cloud Cloud => StandIn.Services.GetRequiredService<Cloud>();

    public async Task InitializeAsync()
    {
        StandIn = StandInProgram.Build(["--urls", "http://127.0.0.1:0"]);
        await StandIn.StartAsync();
        var standInUrl = StandIn.Urls.First().TrimEnd('/');

        var args = new List<string> { "--urls", "http://127.0.0.1:0" };
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!["LocalAppConfiguration"]!.AsObject();
        foreach (var (key, value) in settings)
        {
            if (value?.GetValueKind() == JsonValueKind.String && value.GetValue<string>().StartsWith("http://127.0.0.1:5180"))
            {
                args.Add($"--LocalAppConfiguration:{key}={value.GetValue<string>().Replace("http://127.0.0.1:5180", standInUrl)}");
            }
        }
        args.Add($"--LocalAppConfiguration:ProjectsRootPath={ProjectsRoot}");
        args.Add($"--LocalAppConfiguration:LocalDataPath={DataRoot}");
        Directory.CreateDirectory(ProjectsRoot);
        Directory.CreateDirectory(DataRoot);

        App = Program.Build(args.ToArray());
        await App.StartAsync();
        Http.BaseAddress = new Uri(App.Urls.First());
    }

    /// <summary>Signs in at the stand-in as the user with this email (added to the cloud first if it lacks one) and returns the bearer token.</summary>
    public async Task<string> SignInAsync(string email = "ada@example.com", string name = "Ada")
    {
        lock (Cloud.Lock)
        {
            if (!Cloud.Users.Values.Any(u => u.Email == email)) Cloud.AddUser(email, name);
        }
        var response = await Http.PostAsJsonAsync(StandIn.Urls.First().TrimEnd('/') + "/auth/token", new { email });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    /// <summary>POST /api/{manager}/{method} at App.Local with the body as JSON and the token (if any) as bearer.</summary>
    public Task<HttpResponseMessage> PostAsync(string manager, string method, object? body = null, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/{manager}/{method}")
        {
            Content = body == null ? null : JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options)
        };
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return Http.SendAsync(request);
    }

    /// <summary>Like <see cref="PostAsync"/>, then requires success and reads the answer as T.</summary>
    public async Task<T> CallAsync<T>(string manager, string method, object? body = null, string? token = null)
    {
        var response = await PostAsync(manager, method, body, token);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{manager}.{method} answered {(int)response.StatusCode}: {text}");
        return JsonSerializer.Deserialize<T>(text, JsonDefaults.Options)!;
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await StandIn.StopAsync();
        await App.DisposeAsync();
        await StandIn.DisposeAsync();
        Http.Dispose();
        try { Directory.Delete(TempRoot, true); } catch (IOException) { }
    }
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
