namespace App.Local.Utilities;

/// <summary>Paths inside a project, always written with forward slashes.</summary>
public static class PathUtility
{
    public static string CombineAndNormalize(params string[] parts)
        => NormalizePath(string.Join('/', parts.Where(p => !string.IsNullOrEmpty(p))));

    /// <summary>Backslashes become slashes; repeated slashes, "." segments and a trailing slash go.</summary>
    public static string NormalizePath(string path)
    {
        var normalized = (path ?? "").Replace('\\', '/');
        var segments = normalized.Split('/').Where((s, i) => s != "." && (s.Length > 0 || i == 0));
        return string.Join('/', segments);
    }
}
