/*
 * Reads whole text files, reads a numbered range of lines, writes text files, and copies directory
 * trees. Each method creates a localizer per call to build its error messages. ReadFile, WriteFile
 * and CopyDirectory throw on bad input or missing paths. ReadFileSlice instead returns a slice
 * with empty content and a localized Message.
 */
using App.Local.Utilities.I18n;
using Contracts.Domain.Logic;

namespace App.Local.Accessors;

/// <summary>
/// File system accessor, used to read, write and copy local files and directories.
/// </summary>
public class FileSystemAccessor(
    ILogger<FileSystemAccessor> logger,
    IHttpClientFactory httpClientFactory,
    LocalizerFactory localizerFactory)
{
    private readonly ILogger<FileSystemAccessor> _logger = logger;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly LocalizerFactory _localizerFactory = localizerFactory;

    /// <summary>
    /// Reads the content of a file at the specified path.
    /// </summary>
    /// <param name="filePath">Full path to the target file</param>
    /// <returns>The file's name, path and text content</returns>
    public SimpleFile ReadFile(string filePath)
    {
        var localizer = _localizerFactory.Create();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(localizer.T(LocalStringKey.FileSystem_FilePathRequired), nameof(filePath));
        }

        // File.Exists is also false for a directory path, so a directory here produces
        // FileNotFoundException.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(string.Format(localizer.T(LocalStringKey.FileSystem_FileNotFound), filePath), filePath);
        }

        // The whole file is loaded into memory in one read.
        return new SimpleFile
        {
            Name = Path.GetFileName(filePath),
            Path = filePath,
            Content = File.ReadAllText(filePath)
        };
    }

    /// <summary>
    /// Reads a file and returns only specified line range.
    /// Line numbers are 1-based. If endLine is null, reads to end of file.
    /// IsTruncated indicates whether the returned range does not cover the whole file.
    /// </summary>
    public FileSlice ReadFileSlice(string filePath, int startLine, int? endLine)
    {
        var localizer = _localizerFactory.Create();

        // Each validation failure returns instead of throwing, and the checks run in order, so
        // only the first problem found is reported in Message.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = 0,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_FilePathRequired)
            };
        }

        if (!File.Exists(filePath))
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = 0,
                TotalLines = 0,
                IsTruncated = false,
                Message = string.Format(localizer.T(LocalStringKey.FileSystem_FileNotFound), filePath)
            };
        }

        if (startLine < 1)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = 0,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_StartLineMustBeAtLeastOne)
            };
        }

        if (endLine.HasValue && endLine.Value < 1)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = endLine.Value,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_EndLineMustBeAtLeastOne)
            };
        }

        var effectiveEnd = endLine ?? int.MaxValue;
        if (effectiveEnd < startLine)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = effectiveEnd,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_EndLineMustBeGteStart)
            };
        }

        // Stream the file so we do not load the entire content into memory.
        var builder = new System.Text.StringBuilder();
        // Counts every line read, so after the loop it equals the file's total line count.
        int currentLine = 0;
        int? firstReturnedLine = null;
        int? lastReturnedLine = null;
        int returnedLineCount = 0;

        foreach (var line in File.ReadLines(filePath))
        {
            currentLine++;
            if (currentLine < startLine) continue;
            // This uses continue rather than break, so the whole file is still read and TotalLines
            // stays correct even after the range has passed.
            if (currentLine > effectiveEnd) continue;

            // A line break goes in only before the second and later lines, so Content has no
            // trailing newline. AppendLine writes Environment.NewLine, which can differ from the
            // file's own line endings.
            if (returnedLineCount > 0)
            {
                builder.AppendLine();
            }

            builder.Append(line);
            firstReturnedLine ??= currentLine;
            lastReturnedLine = currentLine;
            returnedLineCount++;
        }

        // An empty file yields the 1..0 slice with no Message and IsTruncated false, whatever the
        // startLine; a startLine of 3 on an empty file does not get the beyond-end message.
        if (firstReturnedLine is null && currentLine == 0)
        {
            // Empty file; default to line 1..0 slice.
            firstReturnedLine = 1;
            lastReturnedLine = 0;
        }

        // This is reached when startLine is past the last line of a non-empty file; for example, a
        // 10-line file with range 15..20 gives EndLine min(20, 10) = 10 and TotalLines 10.
        if (firstReturnedLine is null)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = Math.Min(effectiveEnd, currentLine),
                TotalLines = currentLine,
                IsTruncated = false,
                Message = string.Format(localizer.T(LocalStringKey.FileSystem_StartLineBeyondEnd), startLine)
            };
        }

        if (lastReturnedLine is null)
        {
            lastReturnedLine = Math.Min(effectiveEnd, currentLine);
        }

        var isTruncated = firstReturnedLine.Value > 1 || lastReturnedLine.Value < currentLine;

        return new FileSlice
        {
            Content = builder.ToString(),
            StartLine = firstReturnedLine.Value,
            EndLine = lastReturnedLine.Value,
            TotalLines = currentLine,
            IsTruncated = isTruncated,
            Message = null
        };
    }

    /// <summary>
    /// Creates any missing parent directories, then writes the content, replacing an existing file.
    /// </summary>
    public void WriteFile(string filePath, string content)
    {
        var localizer = _localizerFactory.Create();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(localizer.T(LocalStringKey.FileSystem_FilePathRequired), nameof(filePath));
        }

        if (content == null)
        {
            throw new ArgumentNullException(nameof(content), localizer.T(LocalStringKey.FileSystem_ContentCannotBeNull));
        }

        var parentDir = Path.GetDirectoryName(filePath);

        // A bare file name has an empty parent, so no directory is created and the file lands
        // relative to the current working directory.
        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
        {
            Directory.CreateDirectory(parentDir);
        }

        File.WriteAllText(filePath, content);
    }

    /// <summary>
    /// Copies the files of sourceDir, then recurses into each subdirectory and passes overwrite
    /// through to every level.
    /// </summary>
    public void CopyDirectory(string sourceDir, string destDir, bool overwrite = false)
    {
        var localizer = _localizerFactory.Create();
        var dir = new DirectoryInfo(sourceDir);

        // Logs the full path resolved against the working directory, which shows where a relative
        // sourceDir actually points.
        _logger.LogInformation("Directory being copied: " + sourceDir + ", full: " + Path.GetFullPath(sourceDir));
        _logger.LogInformation("Current working directory: " + Directory.GetCurrentDirectory());

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(string.Format(localizer.T(LocalStringKey.FileSystem_SourceDirectoryNotFound), sourceDir));
        }

        // CreateDirectory does nothing when the directory already exists, so copying into an
        // existing tree merges with it.
        Directory.CreateDirectory(destDir);

        foreach (var file in dir.GetFiles())
        {
            var destFilePath = Path.Combine(destDir, file.Name);
            // When overwrite is false, an existing destination file makes CopyTo throw an
            // IOException, and the files already copied stay in place.
            file.CopyTo(destFilePath, overwrite);
        }

        foreach (var subDir in dir.GetDirectories())
        {
            var subDirDest = Path.Combine(destDir, subDir.Name);
            CopyDirectory(subDir.FullName, subDirDest, overwrite);
        }
    }
}
