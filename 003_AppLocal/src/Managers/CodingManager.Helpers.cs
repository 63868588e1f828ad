using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Interfaces;
using Azure.Core;
using Contracts.Domain;
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.RepoFs;
using LibGit2Sharp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace App.Local.Managers;

public partial class CodingManager : IManagerService
{
    /// <summary>
    /// Normalises a path to forward slashes and strips any leading <c>/</c>.
    /// </summary>
    internal static string Norm(string? path) => (path ?? string.Empty).Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="normalizedFile"/> equals or sits underneath
    /// the prefix <paramref name="normalizedDir"/> (both already normalised with <see cref="Norm"/>).
    /// A trailing slash on the prefix is tolerated.
    /// </summary>
    internal static bool PathStartsWithPrefix(string normalizedFile, string normalizedDir) {
        // A blank prefix means "zone not configured"; without this check every file would match
        // the empty string.
        if (string.IsNullOrWhiteSpace(normalizedDir)) {
            return false;
        }
        if (normalizedFile.Equals(normalizedDir, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }
        // Matching against the prefix plus "/" keeps "src/app" from claiming
        // "src/application/x.cs".
        return normalizedFile.StartsWith(normalizedDir.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Buckets a normalised file path into a section name based on the per-architecture-zone
    /// directory prefixes the caller supplied. Priority order: frontend zones first, then backend
    /// tiers, then contracts, then <c>"Other"</c> for any path that hit no zone at all.
    /// </summary>
    private static string ClassifyFileIntoBucket(string normalizedFile, List<string> managerPrefixes, List<string> enginePrefixes, List<string> accessorPrefixes,
        List<string> utilityPrefixes, List<string> contractPrefixes, string viewPrefix, string componentPrefix, string storePrefix) {
        // The order of the checks decides the bucket for overlapping prefixes: the first match
        // wins, so a view folder nested inside a manager prefix still counts as Views.
        if (PathStartsWithPrefix(normalizedFile, viewPrefix)) return "Views";
        if (PathStartsWithPrefix(normalizedFile, componentPrefix)) return "Components";
        if (PathStartsWithPrefix(normalizedFile, storePrefix)) return "Stores";
        if (managerPrefixes.Any(p => PathStartsWithPrefix(normalizedFile, p))) return "Managers";
        if (enginePrefixes.Any(p => PathStartsWithPrefix(normalizedFile, p))) return "Engines";
        if (accessorPrefixes.Any(p => PathStartsWithPrefix(normalizedFile, p))) return "Accessors";
        if (utilityPrefixes.Any(p => PathStartsWithPrefix(normalizedFile, p))) return "Utilities";
        if (contractPrefixes.Any(p => PathStartsWithPrefix(normalizedFile, p))) return "Contracts";
        return "Other";
    }

    /// <summary>
    /// Normalises a repo-relative client path with <see cref="PathUtility.NormalizePath"/> and strips
    /// any leading <c>/</c>.
    /// </summary>
    internal static string NormalizeRelativePath(string rel) => PathUtility.NormalizePath(rel).TrimStart('/');

    /// <summary>
    /// Validates and resolves <paramref name="relativePath"/> against <paramref name="projectRoot"/>.
    /// Throws <see cref="InvalidOperationException"/> when the path is missing, rooted, or
    /// escapes the repository.
    /// </summary>
    private string ResolveProjectPath(string projectRoot, string relativePath) {
        if (string.IsNullOrWhiteSpace(relativePath)) {
            throw new InvalidOperationException("Path is required.");
        }

        var rel = NormalizeRelativePath(relativePath);
        if (Path.IsPathRooted(rel)) {
            throw new InvalidOperationException("Absolute paths are not allowed.");
        }

        var projectRootFull = Path.GetFullPath(projectRoot);
        // GetFullPath collapses ".." segments before the containment check, so "a/../../x" is
        // caught here rather than slipping past a raw string comparison.
        var combined = Path.GetFullPath(Path.Combine(projectRootFull, rel));
        // Trimming then re-adding one separator gives the prefix exactly one trailing separator
        // whether or not projectRootFull was stored with one.
        var rootPrefix = projectRootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Appending a separator to both sides lets the root itself pass (an empty path resolves to
        // the root) while a sibling such as "/repo2" fails against the prefix "/repo/".
        if (!(combined + Path.DirectorySeparatorChar).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("Path escapes the repository root.");
        }

        return combined;
    }

    /// <summary>
    /// Throws when <paramref name="relativePath"/> points at a generated TypeScript file.
    /// </summary>
    private void EnsureNotGeneratedFilePath(string relativePath) {
        if (IsGeneratedTsFile(relativePath)) {
            throw new InvalidOperationException(GetGeneratedFileMessage(_localizerFactory.Create(), relativePath));
        }
    }

    /// <summary>
    /// The generated-file message for the first of the operation's file paths that points at a
    /// generated TypeScript file; null when none does.
    /// </summary>
    private string? GetGeneratedPathWarning(BatchedRepoFsToolArgsDto args) {
        var generated = new[] { args.FilePath, args.SourceFilePath, args.TargetFilePath }
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && IsGeneratedTsFile(NormalizeBackendAliasPath(p)));
        return generated == null ? null : GetGeneratedFileMessage(_localizerFactory.Create(), generated);
    }

    /// <summary>Normalises a client path of a batched operation (see <see cref="NormalizeRelativePath"/>).</summary>
    private string NormalizeBackendAliasPath(string? path) => NormalizeRelativePath(path ?? string.Empty);

    /// <summary>Planned existence of the file <paramref name="fullPath"/>, falling back to the disk.</summary>
    private static bool FileExists(Dictionary<string, bool> plannedDirExists, Dictionary<string, bool> plannedFileExists, string fullPath) =>
        plannedFileExists.TryGetValue(fullPath, out var v) ? v : BatchedRepoFsFileExistsOnDisk(fullPath);

    /// <summary>Planned existence of the directory <paramref name="fullPath"/>, falling back to the disk.</summary>
    private static bool DirectoryExists(Dictionary<string, bool> plannedDirExists, Dictionary<string, bool> plannedFileExists, string fullPath) =>
        plannedDirExists.TryGetValue(fullPath, out var v) ? v : BatchedRepoFsDirExistsOnDisk(fullPath);

    /// <summary>Marks <paramref name="fullPath"/> as existing/absent in the file overlay for this request.</summary>
    private static void SetFileStateExists(Dictionary<string, bool> plannedFileExists, string fullPath, bool exists) =>
        plannedFileExists[fullPath] = exists;

    /// <summary>Marks <paramref name="fullPath"/> as existing/absent in the directory overlay for this request.</summary>
    private static void SetDirStateExists(Dictionary<string, bool> plannedDirExists, string fullPath, bool exists) =>
        plannedDirExists[fullPath] = exists;

    /// <summary>Records a file op for the trailing regeneration pass.</summary>
    private static void QueueRegenForApiPath(List<(int OperationIndex, BatchedRepoFsOperation Operation, string RelativePath, HashSet<string> ParentFolders)> regenRequests,
        int index, BatchedRepoFsOperation op, string relativeFilePath) {
        regenRequests.Add((index, op, relativeFilePath, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Records a file op for the trailing regeneration pass, together with the manager class names
    /// declared in <paramref name="relativeFilePath"/> when it belongs to a manager service.
    /// </summary>
    private async Task RegenQueueOrFatal(List<(int OperationIndex, BatchedRepoFsOperation Operation, string RelativePath, HashSet<string> ParentFolders)> regenRequests,
        string projectName, int index, BatchedRepoFsOperation op, string relativeFilePath) {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Class names are collected only for manager-service files; all other files are queued
        // with an empty set, so the workspace is never loaded for them.
        if (TryGetManagerService(relativeFilePath) != null) {
            await InitializeCodegenWorkspaceAsync(projectName);
            // The path is combined with RootDir, which InitializeCodegenWorkspaceAsync has just
            // set to the project root.
            foreach (var n in await GetManagerClassNamesForFileAsync(Path.Combine(_global.RootDir, relativeFilePath))) {
                names.Add(n);
            }
        }
        regenRequests.Add((index, op, relativeFilePath, names));
    }

    /// <summary>
    /// Replays the rollback stack (LIFO) and stamps the response into a failed state with the
    /// triggering exception's message.
    /// </summary>
    private async Task FatalRollbackAsync(Stack<Func<Task>> undoStack, Exception rootError, BatchedRepoFsResponseDto response) {
        // Undo actions run newest-first so each one sees the state the step after it left
        // behind.
        while (undoStack.Count > 0) {
            var undo = undoStack.Pop();
            // A failing undo is logged and skipped so that the remaining undos still run; the
            // stack is always fully drained.
            try {
                await undo();
            } catch (Exception undoEx) {
                _logger.LogWarning(undoEx, "BatchedRepoFs rollback operation failed.");
            }
        }
        response.Success = false;
        // Only the root error's message reaches the response; undo failures appear only in the
        // log.
        response.Error = rootError.Message;
    }

    /// <summary>Undo of an added directory: removes it only while it is still empty.</summary>
    private static async Task DeleteDirectoryIfEmptyAsync(string fullPath) {
        await Task.Yield();
        if (Directory.Exists(fullPath) && !Directory.EnumerateFileSystemEntries(fullPath).Any()) {
            Directory.Delete(fullPath);
        }
    }

    /// <summary>Undo of an added file: removes it when present.</summary>
    private static async Task DeleteFileIfExistsAsync(string fullPath) {
        await Task.Yield();
        if (File.Exists(fullPath)) {
            File.Delete(fullPath);
        }
    }

    /// <summary>
    /// Maps a <see cref="BatchedRepoFsOperation"/> onto its verb (<c>Add</c>, <c>Edit</c>,
    /// <c>Delete</c>, <c>Move</c> or <c>Rename</c>); any other operation maps to <c>Edit</c>.
    /// </summary>
    private static string ActionTagForOperation(BatchedRepoFsOperation op) => op switch {
        BatchedRepoFsOperation.AddFile => "Add",
        BatchedRepoFsOperation.AddDirectory => "Add",
        BatchedRepoFsOperation.EditFile => "Edit",
        BatchedRepoFsOperation.ReplaceFile => "Edit",
        BatchedRepoFsOperation.DeleteFile => "Delete",
        BatchedRepoFsOperation.DeleteDirectory => "Delete",
        BatchedRepoFsOperation.MoveFile => "Move",
        BatchedRepoFsOperation.MoveDirectory => "Move",
        BatchedRepoFsOperation.RenameFile => "Rename",
        BatchedRepoFsOperation.RenameDirectory => "Rename",
        _ => "Edit"
    };

    /// <summary>True when <paramref name="fullPath"/> points at an existing directory on disk.</summary>
    internal static bool BatchedRepoFsDirExistsOnDisk(string fullPath) => System.IO.Directory.Exists(fullPath);

    /// <summary>True when <paramref name="fullPath"/> points at an existing file on disk.</summary>
    internal static bool BatchedRepoFsFileExistsOnDisk(string fullPath) => System.IO.File.Exists(fullPath);

    /// <summary>
    /// Picks the canonical client-supplied path out of any of the three op-shapes
    /// (<see cref="BatchedRepoFsToolArgsDto.FilePath"/>, source, or target).
    /// </summary>
    internal static string? RepoFsOpPrimaryPath(BatchedRepoFsToolArgsDto args) =>
        args.FilePath ?? args.SourceFilePath ?? args.TargetFilePath;

    /// <summary>
    /// Returns <paramref name="p"/> normalised with no leading <c>/</c> and lower-cased
    /// for case-insensitive folder-prefix matching.
    /// </summary>
    internal static string NormalizeRepoPathSegment(string p) => NormalizeRelativePath(p ?? string.Empty).ToLowerInvariant();

    /// <summary>
    /// True when the already-lowercased <paramref name="lowerPath"/> equals or sits underneath the
    /// already-lowercased <paramref name="lowerFolder"/> prefix.
    /// </summary>
    private static bool IsPathUnderFolder(string lowerPath, string lowerFolder) {
        // Slashes are trimmed from both ends of the folder, so "/src/" and "src" match the same
        // way; lowerPath itself is not trimmed.
        lowerFolder = lowerFolder.Trim('/');
        if (string.IsNullOrWhiteSpace(lowerFolder)) {
            return false;
        }

        if (lowerPath.Equals(lowerFolder, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        // The comparison is case-insensitive despite the lower-cased inputs, so callers that skip
        // lowering still match.
        return lowerPath.StartsWith(lowerFolder + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalises a relative client path (platform separators, no leading <c>./</c>), validates that it
    /// resolves under <paramref name="projectRoot"/> without escaping, and returns both the absolute
    /// path and the forward-slash repository key.
    /// </summary>
    private static (string FullPath, string RepoKey) ResolveTsFilePath(string projectRoot, string relativeFilePath) {
        var trimmed = (relativeFilePath ?? string.Empty).Trim();
        trimmed = trimmed.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        var prefix = "." + Path.DirectorySeparatorChar;
        // Only one leading "./" is removed; "././a" keeps its second "./", and GetFullPath then
        // collapses it.
        if (trimmed.StartsWith(prefix, StringComparison.Ordinal)) {
            trimmed = trimmed[prefix.Length..];
        }
        // Leading separators are dropped so Path.Combine does not treat the input as rooted and
        // discard rootFull.
        trimmed = trimmed.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootFull = Path.GetFullPath(projectRoot);
        var full = Path.GetFullPath(Path.Combine(rootFull, trimmed));
        // Unlike the batched resolvers, the root itself does not pass this check, because full
        // gets no trailing separator before the comparison; an empty or "." path therefore throws.
        if (!full.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("Invalid relative file path.");
        }

        // The key is built from the trimmed input, not from full, so it can still hold "." or ".."
        // segments that resolve inside the root.
        var repoKey = trimmed.Replace(Path.DirectorySeparatorChar, '/');
        return (full, repoKey);
    }

    /// <summary>
    /// Prefixes every line of <paramref name="text"/> with its line number, counting from
    /// <paramref name="startingAt"/>, followed by a space. Lines are joined with LF and a trailing
    /// CR is dropped. Null or empty input is returned as an empty string or as-is.
    /// </summary>
    private static string PrefixLineNumbers(string text, int startingAt) {
        if (string.IsNullOrEmpty(text)) {
            // A null input comes back as an empty string, and an empty input comes back as itself.
            return text ?? string.Empty;
        }
        var sb = new StringBuilder();
        int lineNo = startingAt;
        int i = 0;
        while (i < text.Length) {
            int start = i;
            // Splitting by hand on '\n' yields no empty final line for trailing newline input:
            // "a\nb\n" with start 1 gives "1 a\n2 b".
            while (i < text.Length && text[i] != '\n') {
                i++;
            }
            int end = i;
            var line = text.Substring(start, end - start);
            // Only one '\r' before each '\n' is removed, so CRLF input comes out as LF; a lone
            // '\r' inside a line is kept.
            if (line.EndsWith("\r", StringComparison.Ordinal)) {
                line = line[..^1];
            }
            // The separator is written before every line except the first, so the output never
            // ends with a newline.
            if (sb.Length > 0) {
                sb.Append('\n');
            }
            sb.Append(lineNo.ToString());
            sb.Append(' ');
            sb.Append(line);
            lineNo++;
            if (i < text.Length && text[i] == '\n') {
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts an analyzer-supplied absolute file path into the repo-relative string relative to
    /// the project root, falling back to the file name when the relative path cannot be computed.
    /// </summary>
    private string ToProjectRelativePath(string? abs) {
        if (string.IsNullOrWhiteSpace(abs)) {
            return string.Empty;
        }

        try {
            // GetRelativePath returns the absolute path unchanged when the two paths share no root
            // (for example on another drive), so the result may not be relative.
            var rel = Path.GetRelativePath(_global.RootDir, abs);
            return PathUtility.NormalizePath(rel);
        } catch {
            // A bare file name is returned as a best-effort label whenever relative-path
            // computation throws.
            return Path.GetFileName(abs);
        }
    }

    /// <summary>
    /// Returns the line of <paramref name="text"/> that contains <paramref name="position"/>, prefixed
    /// with its 1-based line number and a space.
    /// </summary>
    internal static string FormatNumberedSourceLine(SourceText text, int position) {
        // GetLineFromPosition throws when position lies outside the text, so callers must pass a
        // valid offset.
        var line = text.Lines.GetLineFromPosition(position);
        // Roslyn line numbers start at 0; adding one makes them match editor numbering, so
        // position 0 is labelled "1".
        var lineNumber = line.LineNumber + 1;
        var lineText = line.ToString();
        return $"{lineNumber} {lineText}";
    }

    /// <summary>
    /// Maps a repo-relative file path onto a sort tier: 0 frontend, 1 managers, 2 engines,
    /// 3 accessors, 4 other backend, 5 contracts, 999 anything else.
    /// </summary>
    private static int GetFileOrder(string? filePath) {
        if (string.IsNullOrWhiteSpace(filePath)) {
            return 999;
        }

        // Only the separators are changed; a leading "/" or "./" is kept, so such paths fall
        // through to 999.
        var normalizedPath = filePath.Replace('\\', '/');
        if (normalizedPath.StartsWith("react-app/", StringComparison.OrdinalIgnoreCase)) {
            return 0;
        }

        if (normalizedPath.StartsWith("Services/App.Api/Managers/", StringComparison.OrdinalIgnoreCase)) {
            return 1;
        }

        if (normalizedPath.StartsWith("Services/App.Api/Engines/", StringComparison.OrdinalIgnoreCase)) {
            return 2;
        }

        if (normalizedPath.StartsWith("Services/App.Api/Accessors/", StringComparison.OrdinalIgnoreCase)) {
            return 3;
        }

        // The Contracts prefix must be tested before the generic "Services/" check, which would
        // otherwise catch it as tier 4.
        if (normalizedPath.StartsWith("Services/Contracts.", StringComparison.OrdinalIgnoreCase)) {
            return 5;
        }

        // Any path under Services/ that matched none of the tiers above falls into "Other
        // backend".
        if (normalizedPath.StartsWith("Services/", StringComparison.OrdinalIgnoreCase)) {
            return 4;
        }

        return 999;
    }

    /// <summary>
    /// Returns the human-readable label for a tier from <see cref="GetFileOrder"/>.
    /// </summary>
    private static string GetDisplayName(int tier) => tier switch {
        0 => "Frontend",
        1 => "Managers",
        2 => "Engines",
        3 => "Accessors",
        4 => "Other backend",
        5 => "Contracts",
        _ => "Other"
    };

    /// <summary>
    /// Returns the methods of <paramref name="ifaceSymbol"/> that match <paramref name="selectorText"/>;
    /// an empty list when the selector is blank.
    /// </summary>
    private static List<IMethodSymbol> FindInterfaceMethodCandidates(INamedTypeSymbol ifaceSymbol, string selectorText) {
        // A blank selector returns an empty list before the interface's members are ever read.
        if (string.IsNullOrWhiteSpace(selectorText)) {
            return new List<IMethodSymbol>();
        }

        return SemanticNavigationEngine.FindMethodsBySelector(ifaceSymbol.GetMembers().OfType<IMethodSymbol>(), selectorText);
    }
}
