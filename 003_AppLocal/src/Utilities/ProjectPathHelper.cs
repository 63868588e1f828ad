namespace App.Local.Utilities;

/// <summary>Where each project's working copy lives: a folder named after it under the projects root setting.</summary>
public static class ProjectPathHelper
{
    public static string GetProjectRoot(string projectName)
        => Path.Combine(LocalAppConfiguration.Current.ProjectsRootPath, projectName);

    /// <summary>The path relative to the project root, with forward slashes; a relative path stays as it is.</summary>
    public static string ToProjectRelativePath(string projectRoot, string? filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return "";
        var relative = Path.IsPathRooted(filePath) ? Path.GetRelativePath(projectRoot, filePath) : filePath;
        return PathUtility.NormalizePath(relative).TrimStart('/');
    }
}
