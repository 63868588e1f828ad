namespace App.Local.Utilities;

public static class UrlUtility
{
    /// <summary>A host or URL as an https URL: "app.example.com" becomes "https://app.example.com"; http becomes https.</summary>
    public static string EnsureHttpsUrl(string? urlOrHost)
    {
        var value = (urlOrHost ?? "").Trim();
        if (value.Length == 0) return "";
        if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return value;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "https://" + value[7..];
        return "https://" + value;
    }
}
