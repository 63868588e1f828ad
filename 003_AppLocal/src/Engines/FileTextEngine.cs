/*
 * Searches source files under a project root for lines that contain a query, ignoring case.
 * GetSearchableFiles gathers files from two fixed subtrees, filtered by extension and excluded
 * folder names. SearchAsync either takes that set or, through ResolveSearchFiles, a single
 * project-relative file or directory. It scans lines with FindMatchesInFiles on a background task
 * and returns the matches sorted, together with an optional message explaining a rejected path.
 * ReplaceAllIgnoreCase is a standalone static helper for case-insensitive replacement that counts
 * its replacements.
 */
using App.Local.Utilities;
using Contracts.Domain.Logic;
using Contracts.Dto;
using System.Text;

namespace App.Local.Engines;

public class FileTextEngine
{
    /// <summary>
    /// Compared ignoring case, so ".TS" also qualifies; files with no extension never pass the
    /// filter.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ts", ".tsx", ".js", ".jsx", ".css", ".html", ".cs"
    };

    /// <summary>
    /// Checked against every directory segment between the project root and the file, not only the
    /// top level.
    /// </summary>
    private static readonly HashSet<string> ExcludedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        "node_modules",
        "obj",
        "bin",
        "Debug",
        "Release",
        ".vs",
        ".idea",
    };

    public List<string> GetSearchableFiles(string projectRoot)
    {
        // Only these two subtrees are searched; any that does not exist is dropped, so if neither
        // exists the result is an empty list.
        var searchRoots = new List<string>
        {
            Path.Combine(projectRoot, "react-app", "src"),
            Path.Combine(projectRoot, "Services")
        }
        .Where(Directory.Exists)
        .ToList();

        return searchRoots
            .SelectMany(root => Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
            .Where(path => !IsPathInExcludedFolder(projectRoot, path) &&
                           !string.IsNullOrWhiteSpace(Path.GetExtension(path)) &&
                           AllowedExtensions.Contains(Path.GetExtension(path)))
            .ToList();
    }

    public async Task<(List<SearchResultDto> Results, string? Message)> SearchAsync(string projectRoot, string query, string? filePath = null)
    {
        // An empty or whitespace query returns no results and no message, without touching the
        // file system.
        if (string.IsNullOrWhiteSpace(query))
        {
            return (new List<SearchResultDto>(), null);
        }

        var resolution = ResolveSearchFiles(projectRoot, filePath);
        var files = resolution.Files;

        var results = new List<SearchResultDto>();

        // The results list is filled only inside this task and read only after the await, so it is
        // never accessed from two threads at once.
        await Task.Run(() =>
        {
            foreach (var (filePath, lineNumber, lineText) in FindMatchesInFiles(files, query))
            {
                var relativePath = Path.GetRelativePath(projectRoot, filePath);
                results.Add(new SearchResultDto
                {
                    FilePath = relativePath,
                    LineNumber = lineNumber,
                    LineText = lineText.Trim()
                });
            }
        });

        // Sorted by relative path, then by line number.
        return (results
            .OrderBy(r => r.FilePath)
            .ThenBy(r => r.LineNumber)
            .ToList(), resolution.Message);
    }

    private FileSearchResolution ResolveSearchFiles(string projectRoot, string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new FileSearchResolution
            {
                Files = GetSearchableFiles(projectRoot)
            };
        }

        // Leading slashes are trimmed, so "/src/a.ts" is treated as project-relative; an input of
        // just "/" becomes empty and falls back to the full search.
        var normalized = PathUtility.NormalizePath(filePath).Trim();
        normalized = normalized.TrimStart('/');

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new FileSearchResolution
            {
                Files = GetSearchableFiles(projectRoot)
            };
        }

        // Catches paths that are still rooted after trimming, such as ones starting with a drive
        // letter.
        if (Path.IsPathRooted(normalized))
        {
            return new FileSearchResolution
            {
                Message = $"FilePath must be a project-relative path, not an absolute path: '{filePath}'."
            };
        }

        // GetFullPath collapses ".." segments. For example, "../other" resolves beside the root,
        // and its relative form becomes ".." plus a separator plus "other", which the check below
        // rejects.
        var candidatePath = Path.GetFullPath(Path.Combine(projectRoot, normalized));
        var projectRootFull = Path.GetFullPath(projectRoot);
        var relativeTarget = Path.GetRelativePath(projectRootFull, candidatePath);

        // If the relative path starts with ".." or equals "..", the target is outside projectRoot
        if (relativeTarget.StartsWith($"..{Path.DirectorySeparatorChar}") || relativeTarget == "..")
        {
            return new FileSearchResolution
            {
                Message = $"FilePath must be within the project root: '{filePath}'."
            };
        }

        // A single existing file is searched as given, without the extension or excluded-folder
        // filters.
        if (File.Exists(candidatePath))
        {
            return new FileSearchResolution
            {
                Files = new List<string> { candidatePath }
            };
        }

        // A directory anywhere inside the root gets the same filters as GetSearchableFiles, but it
        // is not limited to the two fixed subtrees.
        if (Directory.Exists(candidatePath))
        {
            return new FileSearchResolution
            {
                Files = Directory.EnumerateFiles(candidatePath, "*.*", SearchOption.AllDirectories)
                    .Where(path => !IsPathInExcludedFolder(projectRoot, path) &&
                                   !string.IsNullOrWhiteSpace(Path.GetExtension(path)) &&
                                   AllowedExtensions.Contains(Path.GetExtension(path)))
                    .ToList()
            };
        }

        // A path that is neither a file nor a directory yields a resolution with no message.
        return new FileSearchResolution();
    }

    private static bool IsPathInExcludedFolder(string projectRoot, string filePath)
    {
        // A file directly in the project root has no directory part, so it is never excluded.
        var directory = Path.GetDirectoryName(Path.GetRelativePath(projectRoot, filePath));
        if (string.IsNullOrEmpty(directory))
        {
            return false;
        }

        // Both separators are split on so the check holds whichever one the enumerated path uses;
        // any segment below the project root matching an excluded name, at any depth, excludes
        // the file.
        var parts = directory.Split(new[]
        {
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        });

        foreach (var part in parts)
        {
            if (ExcludedFolderNames.Contains(part))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs lazily, reading each file line by line. Line numbers start at 1, and an empty find
    /// yields nothing.
    /// </summary>
    public IEnumerable<(string FilePath, int LineNumber, string LineText)> FindMatchesInFiles(List<string> files, string find)
    {
        foreach (var filePath in files)
        {
            var lineNumber = 0;
            foreach (var line in File.ReadLines(filePath))
            {
                lineNumber++;
                if (!string.IsNullOrEmpty(find) && line.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return (filePath, lineNumber, line);
                }
            }
        }
    }

    /// <summary>
    /// Replaces all case-insensitive occurrences of <paramref name="find"/> with <paramref name="replace"/>.
    /// Increments <paramref name="count"/> for each replacement made.
    /// </summary>
    public static string ReplaceAllIgnoreCase(string input, string find, string replace, ref int count)
    {
        // An empty find returns the input unchanged and leaves count untouched. Without this
        // check, IndexOf would match the empty string at 0 forever.
        if (string.IsNullOrEmpty(find))
        {
            return input;
        }

        var startIndex = 0;
        var sb = new StringBuilder();

        var remaining = input;

        while (true)
        {
            // Example: input "aXbx", find "x", replace "y". The first match at 1 appends "a" and
            // "y", leaving "bx". The next match appends "b" and "y". The output is "ayby" and
            // count rises by 2. Inserted text is never rescanned.
            var index = remaining.IndexOf(find, startIndex, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                sb.Append(remaining);
                break;
            }

            sb.Append(remaining.Substring(0, index));
            sb.Append(replace);
            count++;

            remaining = remaining.Substring(index + find.Length);
            startIndex = 0;
        }

        return sb.ToString();
    }
}
