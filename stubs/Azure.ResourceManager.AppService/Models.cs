// Stand-in for the model types of the NuGet package Azure.ResourceManager.AppService: only the
// members App.Local uses, with the JSON shape Resource Manager gives them.
using System.Text.Json.Nodes;

namespace Azure.ResourceManager.AppService.Models;

public class AppServiceSkuDescription
{
    public string? Name { get; set; }
    public string? Tier { get; set; }

    internal JsonObject ToJson() => new() { ["name"] = Name, ["tier"] = Tier };

    internal static AppServiceSkuDescription? FromJson(JsonNode? json) =>
        json is JsonObject o ? new AppServiceSkuDescription { Name = (string?)o["name"], Tier = (string?)o["tier"] } : null;
}

public class AppServiceCorsSettings
{
    public IList<string> AllowedOrigins { get; } = new List<string>();
    public bool? IsCredentialsSupported { get; set; }
}

public class SiteConfigProperties
{
    public string? LinuxFxVersion { get; set; }
    public AppServiceCorsSettings? Cors { get; set; }

    internal JsonObject ToJson()
    {
        var json = new JsonObject { ["linuxFxVersion"] = LinuxFxVersion };
        if (Cors is not null)
        {
            json["cors"] = new JsonObject
            {
                ["allowedOrigins"] = new JsonArray(Cors.AllowedOrigins.Select(o => (JsonNode?)o).ToArray()),
                ["supportCredentials"] = Cors.IsCredentialsSupported
            };
        }
        return json;
    }

    internal static SiteConfigProperties? FromJson(JsonNode? json)
    {
        if (json is not JsonObject o) return null;
        var config = new SiteConfigProperties { LinuxFxVersion = (string?)o["linuxFxVersion"] };
        if (o["cors"] is JsonObject cors)
        {
            config.Cors = new AppServiceCorsSettings { IsCredentialsSupported = (bool?)cors["supportCredentials"] };
            if (cors["allowedOrigins"] is JsonArray origins)
            {
                foreach (var origin in origins) config.Cors.AllowedOrigins.Add((string)origin!);
            }
        }
        return config;
    }
}

/// <summary>
/// Only construction, equality and ToString are present: the library's named formats such as
/// WebDeploy and FileZilla3 and its == and != operators are absent, so a format is given as a
/// string.
/// </summary>
public readonly struct PublishingProfileFormat : IEquatable<PublishingProfileFormat>
{
    private readonly string _value;
    public PublishingProfileFormat(string value) => _value = value ?? throw new ArgumentNullException(nameof(value));
    public static implicit operator PublishingProfileFormat(string value) => new(value);
    public bool Equals(PublishingProfileFormat other) => string.Equals(_value, other._value, StringComparison.InvariantCultureIgnoreCase);
    public override bool Equals(object? obj) => obj is PublishingProfileFormat other && Equals(other);
    public override int GetHashCode() => _value?.ToLowerInvariant().GetHashCode() ?? 0;
    public override string ToString() => _value;
}

public class CsmPublishingProfile
{
    public PublishingProfileFormat? Format { get; set; }

    internal JsonObject ToJson() => new() { ["format"] = Format?.ToString() };
}

public class AppServiceConfigurationDictionary
{
    public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

    internal static AppServiceConfigurationDictionary FromJson(JsonObject json)
    {
        var result = new AppServiceConfigurationDictionary();
        if (json["properties"] is JsonObject props)
        {
            foreach (var (k, v) in props) result.Properties[k] = v?.ToString() ?? "";
        }
        return result;
    }
}
