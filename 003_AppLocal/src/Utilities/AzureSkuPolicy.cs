namespace App.Local.Utilities;

/// <summary>
/// Which tier changes UpdateEnvironmentResourceSkuAsync may ask Azure for: the target must be a
/// tier the accessor can set for that resource, and the stored tier must be one it knows (or none).
/// The plan's stored tier is either Azure's name ("B1") or the label it was set with ("Basic B1").
/// </summary>
public static class AzureSkuPolicy
{
    private static readonly string[] StaticWebAppSkus = ["Free", "Standard"];

    private static readonly Dictionary<string, string> AppServicePlanBuckets = new()
    {
        ["Free F1"] = "F1",
        ["Basic B1"] = "B1",
        ["Basic B2"] = "B2",
        ["Basic B3"] = "B3",
        ["P0v3"] = "P0v3",
        ["P1v3"] = "P1v3",
        ["P2v3"] = "P2v3",
        ["P3v3"] = "P3v3",
    };

    public static bool CanTransition(string resourceKey, string? currentSku, string targetSku)
    {
        var current = currentSku?.Trim() ?? string.Empty;
        switch (resourceKey)
        {
            case "static":
                return StaticWebAppSkus.Contains(targetSku, StringComparer.OrdinalIgnoreCase)
                       && (current.Length == 0 || StaticWebAppSkus.Contains(current, StringComparer.OrdinalIgnoreCase));
            case "appserver":
                return targetSku is not null && AppServicePlanBuckets.ContainsKey(targetSku)
                       && (current.Length == 0 || AppServicePlanBuckets.ContainsKey(current)
                           || AppServicePlanBuckets.ContainsValue(current));
            default:
                return false;
        }
    }
}
