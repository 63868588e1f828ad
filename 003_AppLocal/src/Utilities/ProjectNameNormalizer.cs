namespace App.Local.Utilities;

/// <summary>The project slug: local folder, repository and cloud project name all use it.</summary>
public static class ProjectNameNormalizer
{
    public static string ToSafeName(string projectName) => NameNormalizer.ToSafeName(projectName, 50);
}
