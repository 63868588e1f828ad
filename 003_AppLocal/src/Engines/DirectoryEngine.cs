using Contracts.Domain.Database;

namespace App.Local.Engines;

/// <summary>
/// Reads a folder of a project into a <see cref="DirectoryNode"/> tree.
/// </summary>
public class DirectoryEngine
{
    // Tool and build output folders are not part of the project's own files.
    private static readonly HashSet<string> ExcludedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "bin", "obj", ".vs", ".idea"
    };

    /// <summary>
    /// Parses <paramref name="dirToParse"/> recursively. Every node and file carries its path relative
    /// to <paramref name="projectRoot"/> with forward slashes (the root itself is ""), the form the
    /// changed-file map of git uses. Folders and files are sorted by name.
    /// </summary>
    public DirectoryNode ParseDirectory(string dirToParse, string projectRoot)
    {
        var dir = new DirectoryInfo(dirToParse);
        var node = new DirectoryNode
        {
            Name = dir.Name,
            RelativePath = ToRelative(dir.FullName, projectRoot)
        };

        if (!dir.Exists)
            return node;

        foreach (var sub in dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (ExcludedFolderNames.Contains(sub.Name) || sub.LinkTarget != null)
                continue;
            node.Subdirectories.Add(ParseDirectory(sub.FullName, projectRoot));
        }

        foreach (var file in dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            node.Files.Add(new FileEntry
            {
                Name = file.Name,
                RelativePath = ToRelative(file.FullName, projectRoot)
            });
        }

        return node;
    }

    private static string ToRelative(string fullPath, string projectRoot)
    {
        var rel = Path.GetRelativePath(Path.GetFullPath(projectRoot), fullPath);
        return rel == "." ? string.Empty : rel.Replace('\\', '/');
    }
}
