using System.Text;

namespace App.Local.Utilities;

/// <summary>
/// Makes a name safe for folders, branches and cloud resource names: lower case letters, digits and
/// single hyphens, cut to maxLength. For example "My App!" becomes "my-app".
/// </summary>
public static class NameNormalizer
{
    public static string ToSafeName(string name, int maxLength = 40)
    {
        var sb = new StringBuilder();
        foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var safe = sb.ToString();
        return (safe.Length > maxLength ? safe[..maxLength] : safe).Trim('-');
    }
}
