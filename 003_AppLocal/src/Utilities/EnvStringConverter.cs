using System.Text;

namespace App.Local.Utilities;

/// <summary>
/// Turns a config value into a form that can stand unquoted as a .env value.
/// </summary>
public static class EnvStringConverter
{
    /// <summary>
    /// Trims the value and replaces every character other than a letter, digit, '_', '-' or '.'
    /// with '_', so "Light Mode" becomes "Light_Mode". Null stays null.
    /// </summary>
    public static string? ToEnvSafeString(string? value)
    {
        if (value == null)
        {
            return null;
        }

        var sb = new StringBuilder();
        foreach (var c in value.Trim())
        {
            sb.Append(char.IsLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '_');
        }

        return sb.ToString();
    }
}
