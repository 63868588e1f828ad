/*
 * Serves a project's changed and searchable source files to authenticated callers, and previews
 * batched file-system edits. It groups the git-changed file map into a "Changed Files" tree split
 * into Front End and Back End buckets. It also returns unified diffs for chosen files together
 * with the task's config diffs, and runs text searches through the file text engine.
 * PreviewBatchedRepoFs checks each requested add, edit, delete, move or rename against the project
 * root and reports per-operation results without writing anything to disk. The private helpers
 * list searchable files, find matching lines and replace text ignoring case.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.RepoFs;
using Microsoft.AspNetCore.Http;
using System.Linq;

namespace App.Local.Managers;

public partial class CodingManager : IManagerService
{
    /// <summary>
    /// Builds the changed-files tree: it resolves the project root, takes the git changed-file map,
    /// sorts each file into a layer bucket by path prefix, then adds the non-empty buckets under
    /// "Front End" and "Back End" nodes.
    /// </summary>
    [RequireAuthenticated]
    public async Task<FileTreeDirectoryDto> GetChangedFilesGroupedTree(GetDiffsRequestDto request)
    {
        var projectRoot = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);
        // The resolved root is stored on the shared _global object before
        // AddOptionalLocalProjectIfExists runs, so that call and the prefix settings read below
        // see this project.
        _global.RootDir = projectRoot;
        AddOptionalLocalProjectIfExists(_global);

        // Keys are file paths and values are the diff state copied onto each file DTO.
        var changedFiles = _gitAccessor.GetChangedFileMap(projectRoot);



        // Every prefix goes through the same Norm as the file paths, so the prefix comparisons in
        // ClassifyFileIntoBucket compare like with like.
        string viewPrefix = Norm(_global.ReactViewsRelative);
        string componentPrefix = Norm(_global.ReactComponentsRelative);
        string storePrefix = Norm(_global.ReactStoresRelative);
        // There is one prefix per configured service for each backend layer, and blank entries are
        // dropped so an empty prefix cannot match every path.
        var managerPrefixes = _global.Services.Select(s => Norm(s.ManagersRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        var enginePrefixes = _global.Services.Select(s => Norm(s.EnginesRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        var accessorPrefixes = _global.Services.Select(s => Norm(s.AccessorsRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        var utilityPrefixes = _global.Services.Select(s => Norm(s.UtilitiesRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // The contract folders share one "Contracts" bucket. Blank entries and case-insensitive
        // duplicates are removed.
        var contractPrefixes = new List<string>
        {
            Norm(_global.ContractsDomainDirRelative),
            Norm(_global.DtosDirRelative),
            Norm(_global.EnumsDirRelative),
            Norm(_global.LogicDirRelative),
            Norm(_global.DatabaseDirRelative)
        }.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The order of these arrays sets the order of the bucket nodes in the returned tree.
        var frontendBuckets = new[] { "Views", "Components", "Stores", "Other" };
        var backendBuckets = new[] { "Managers", "Engines", "Accessors", "Utilities", "Contracts", "Other" };
        // Every known bucket starts with an empty list, and lookups ignore case.
        var frontendGrouped = frontendBuckets.ToDictionary(
            b => b,
            _ => new List<FileTreeFileDto>(),
            StringComparer.OrdinalIgnoreCase);
        var backendGrouped = backendBuckets.ToDictionary(
            b => b,
            _ => new List<FileTreeFileDto>(),
            StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in changedFiles)
        {
            var filePath = kvp.Key;
            // Generated config files are skipped here, and GetFileDiffs filters out the same
            // files.
            if (IsGeneratedConfigFileDiff(filePath))
            {
                continue;
            }
            string normalized = Norm(filePath);

            // The bucket comes from the normalized path. The DTO below keeps the original key so
            // later diff requests can use it unchanged.
            string targetBucket = ClassifyFileIntoBucket(normalized, managerPrefixes, enginePrefixes, accessorPrefixes, utilityPrefixes, contractPrefixes, viewPrefix, componentPrefix, storePrefix);

            // This test decides the side only for files that match no layer prefix.
            bool isReactPath = normalized.StartsWith("react-app/", StringComparison.OrdinalIgnoreCase) ||
                                normalized.Equals("react-app", StringComparison.OrdinalIgnoreCase);

            Dictionary<string, List<FileTreeFileDto>> tree;
            // Layer buckets set the side directly. Any other result is renamed to "Other", so a
            // normalized path like "react-app/public/x.html" ends up in Front End/Other, and
            // "build.ps1" ends up in Back End/Other.
            if (targetBucket is "Views" or "Components" or "Stores")
                tree = frontendGrouped;
            else if (targetBucket is "Managers" or "Engines" or "Accessors" or "Utilities" or "Contracts")
                tree = backendGrouped;
            else
            {
                // React files always go to frontend; everything else goes to backend
                tree = isReactPath ? frontendGrouped : backendGrouped;
                targetBucket = "Other";
            }

            // Creates the list when the bucket name is not yet a key in the chosen dictionary.
            if (!tree.TryGetValue(targetBucket, out var list))
            {
                list = new List<FileTreeFileDto>();
                tree[targetBucket] = list;
            }

            // The display name is the last '/' segment of the normalized path, so
            // "react-app/src/App.tsx" shows as "App.tsx".
            string name = normalized.Split('/').LastOrDefault() ?? normalized;
            list.Add(new FileTreeFileDto
            {
                Name = name,
                FilePath = filePath,
                DiffState = kvp.Value
            });
        }

        // Returns the preferred bucket names that exist in the dictionary, in their given order,
        // followed by any other keys.
        static IEnumerable<string> OrderedBuckets(string[] preferred, Dictionary<string, List<FileTreeFileDto>> dict) =>
            preferred.Where(dict.ContainsKey).Concat(dict.Keys.Except(preferred, StringComparer.OrdinalIgnoreCase));

        var root = new FileTreeDirectoryDto { Name = "Changed Files" };

        // Builds one side's subtree. Each non-empty bucket becomes a child node that carries its
        // file list, and ChildCount counts buckets, not files.
        void AddGrouped(string rootName, Dictionary<string, List<FileTreeFileDto>> dict, string[] preferred)
        {
            var rootNode = new FileTreeDirectoryDto { ParentDirectory = root, Name = rootName };

            foreach (var bucket in OrderedBuckets(preferred, dict))
            {
                // Empty buckets get no node, so a side with no changes shows no empty folders.
                if (!dict.TryGetValue(bucket, out var files) || files.Count == 0)
                    continue;

                var bucketNode = new FileTreeDirectoryDto { ParentDirectory = rootNode, Name = bucket, ChangedFiles = files };
                rootNode.Children.Add(bucketNode);
                rootNode.ChildCount++;
            }

            // A side node joins the root only if it got at least one bucket, so a change set with
            // only backend files has no "Front End" node.
            if (rootNode.Children.Count > 0)
                root.Children.Add(rootNode);
        }

        // Front End is added before Back End, which fixes their order under the root.
        AddGrouped("Front End", frontendGrouped, frontendBuckets);
        AddGrouped("Back End", backendGrouped, backendBuckets);

        return root;
    }

    /// <summary>
    /// Returns unified diffs for the requested files and attaches the task's config diffs to the
    /// same response.
    /// </summary>
    [RequireAuthenticated]
    public async Task<GetDiffsResponseDto> GetFileDiffs(GetFileDiffsRequestDto request)
    {
        var projectRoot = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);
        // Generated config files are removed from the request itself before diffing, so the
        // request's FilePaths list is changed for the caller as well.
        request.FilePaths = request.FilePaths.Where(p => !IsGeneratedConfigFileDiff(p)).ToList();
        var diffs = _gitAccessor.GetUnifiedDiffsForFiles(projectRoot, request.FilePaths);

        // Config diffs are looked up by project and task ids, not by the file list.
        diffs.ConfigDiffs = await GetTaskConfigDiffs(request.ProjectId, request.TaskId);

        return await Task.FromResult(diffs);
    }

    /// <summary>
    /// Collects candidate files for searching from two fixed roots, "react-app/src" and "Services",
    /// and only the roots that exist are walked.
    /// </summary>
    private List<string> GetSearchableFiles(string projectRoot)
    {
        var searchableRoots = new List<string>();
        var reactSrc = Path.Combine(projectRoot, "react-app", "src");
        if (Directory.Exists(reactSrc)) searchableRoots.Add(reactSrc);
        var backendBase = Path.Combine(projectRoot, "Services");
        if (Directory.Exists(backendBase)) searchableRoots.Add(backendBase);
        // Every file below each root is listed. Paths inside a .git or node_modules folder are
        // dropped, and the extension (with its leading dot) must appear in AllowedExtensions.
        return searchableRoots
            .SelectMany(root => Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
            .Where(path => !path.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar))
            .Where(path => !path.Contains(Path.DirectorySeparatorChar + "node_modules" + Path.DirectorySeparatorChar))
            .Where(path => AllowedExtensions.Contains(Path.GetExtension(path)))
            .ToList();
    }

    /// <summary>
    /// Yields each line that contains the search text, ignoring case, as a tuple of path, line
    /// number and line text. Work happens lazily as the caller enumerates.
    /// </summary>
    private IEnumerable<(string FilePath, int LineNumber, string LineContent)> FindMatchesInFiles(List<string> files, string find)
    {
        foreach (var filePath in files)
        {
            int lineNumber = 0;
            // Lines are read one at a time, and numbering starts at 1 for the first line.
            foreach (var line in File.ReadLines(filePath))
            {
                lineNumber++;
                // A null or empty search text matches nothing, although each file's lines are
                // still read.
                if (!string.IsNullOrEmpty(find) && line.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return (filePath, lineNumber, line);
                }
            }
        }
    }

    /// <summary>
    /// Replaces every case-insensitive occurrence of find with replace and adds the number of
    /// replacements to count.
    /// </summary>
    private static string ReplaceAllIgnoreCase(string input, string find, string replace, ref int count)
    {
        // An empty find returns the input unchanged and leaves count as it was.
        if (string.IsNullOrEmpty(find)) return input;
        int startIdx = 0;
        var sb = new System.Text.StringBuilder();
        var remaining = input;
        // startIdx stays 0, because each search runs on the text left after the last match.
        int idx = remaining.IndexOf(find, startIdx, StringComparison.OrdinalIgnoreCase);
        while (idx >= 0)
        {
            sb.Append(remaining.Substring(0, idx));
            sb.Append(replace);
            count++;
            // Cutting past the match means replaced text is never searched again. For example,
            // "aXbxc" with find "x" and replace "-" gives "a-b-c" and adds 2 to count.
            remaining = remaining.Substring(idx + find.Length);
            idx = remaining.IndexOf(find, startIdx, StringComparison.OrdinalIgnoreCase);
        }
        sb.Append(remaining);
        return sb.ToString();
    }

    /// <summary>
    /// Searches the whole project with no file filter and returns only the results.
    /// </summary>
    [RequireAuthenticated]
    public async Task<FullTextSearchResponseDto> FullTextSearch(FullTextSearchRequestDto request)
    {
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        // The engine's message is discarded here, unlike in FindInCodebase.
        var (results, message) = await _fileTextEngine.SearchAsync(projectRoot, request.Query, null);
        return new FullTextSearchResponseDto { Results = results };
    }


    /// <summary>
    /// Runs the same engine search but narrowed by request.FilePath, and returns the engine's
    /// message together with the results.
    /// </summary>
    [RequireAuthenticated]
    public async Task<FindInCodebaseResponseDto> FindInCodebase(FindInCodebaseRequestDto request)
    {
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        var (results, message) = await _fileTextEngine.SearchAsync(projectRoot, request.Query, request.FilePath);
        return new FindInCodebaseResponseDto
        {
            Results = results,
            Message = message
        };
    }

    /// <summary>
    /// Checks each batched operation and builds a preview item or a failure entry for it. The only
    /// disk access is existence checks, directory listings and reading current file text.
    /// </summary>
    [RequireAuthenticated]
    public async Task<BatchedRepoFsPreviewResponseDto> PreviewBatchedRepoFs(BatchedRepoFsPreviewRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        // Success stays false only on the two early returns below.
        var response = new BatchedRepoFsPreviewResponseDto { Success = false };

        // A missing project name returns a localized error, while the empty-operations case below
        // uses a fixed English message.
        if (request == null || string.IsNullOrWhiteSpace(request.ProjectName))
        {
            response.Error = t.T(LocalStringKey.Common_ProjectNameRequired);
            return response;
        }

        if (request.Operations == null || request.Operations.Count == 0)
        {
            response.Error = "At least one operation is required.";
            return response;
        }

        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        var projectRootFull = Path.GetFullPath(projectRoot);

        // Each operation is handled on its own. An exception becomes a failure entry with the same
        // index, and the loop moves on to the next operation.
        for (int i = 0; i < request.Operations.Count; i++)
        {
            var op = request.Operations[i];
            // A null Args is replaced by an empty DTO, so a missing path gives the operation's own
            // "requires" message rather than a null dereference.
            var args = op?.Args ?? new BatchedRepoFsToolArgsDto();

            try
            {
                // A null operation is thrown inside the try so it is recorded as a failure at its
                // index.
                if (op == null) throw new InvalidOperationException("Operation is null.");
                // Only file path fields are checked here. Directory paths reach the project only
                // through ResolveProjectPath in their cases.
                if (!string.IsNullOrWhiteSpace(args.FilePath)) ResolveProjectPath(projectRootFull, args.FilePath);
                if (!string.IsNullOrWhiteSpace(args.SourceFilePath)) ResolveProjectPath(projectRootFull, args.SourceFilePath);
                if (!string.IsNullOrWhiteSpace(args.TargetFilePath)) ResolveProjectPath(projectRootFull, args.TargetFilePath);

                // These stay null unless a case sets them, and the item below falls back to the
                // operation name and an empty path display.
                string? title = null;
                string pathDisp = null;
                string? originalContent = null;
                string? newContent = null;

                switch (op.Operation)
                {
                    // A new file must not exist yet. Its preview has no original content, and its
                    // new content is the given text or an empty string.
                    case BatchedRepoFsOperation.AddFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath)) throw new InvalidOperationException("AddFile requires filePath.");
                            var relPath = NormalizeRelativePath(args.FilePath);
                            var absPath = ResolveProjectPath(projectRootFull, relPath);
                            if (System.IO.File.Exists(absPath)) throw new InvalidOperationException("File already exists.");
                            title = Path.GetFileName(relPath);
                            pathDisp = relPath;
                            newContent = args.NewContent ?? string.Empty;
                            break;
                        }
                    // The unified diff is applied to the current file text only when NewContent is
                    // null. If both are given, NewContent wins, and an empty NewContent with a
                    // diff gives empty new content.
                    case BatchedRepoFsOperation.EditFile:
                    case BatchedRepoFsOperation.ReplaceFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath)) throw new InvalidOperationException("Edit/Replace requires filePath.");
                            var relPath = NormalizeRelativePath(args.FilePath);
                            var absPath = ResolveProjectPath(projectRootFull, relPath);
                            if (!System.IO.File.Exists(absPath)) throw new InvalidOperationException("File does not exist.");
                            originalContent = System.IO.File.ReadAllText(absPath);
                            if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                            {
                                newContent = _diffEngine.ApplyUnifiedDiff(originalContent, args.UnifiedDiff, relPath);
                            }
                            else
                            {
                                newContent = args.NewContent ?? string.Empty;
                            }
                            title = Path.GetFileName(relPath);
                            pathDisp = relPath;
                            break;
                        }
                    // Deletion only requires that the file exists, and the preview carries no
                    // content.
                    case BatchedRepoFsOperation.DeleteFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath)) throw new InvalidOperationException("DeleteFile requires filePath.");
                            var relPath = NormalizeRelativePath(args.FilePath);
                            var absPath = ResolveProjectPath(projectRootFull, relPath);
                            if (!System.IO.File.Exists(absPath)) throw new InvalidOperationException("File does not exist.");
                            title = Path.GetFileName(relPath);
                            pathDisp = relPath;
                            break;
                        }
                    // Both paths are normalized and resolved against the root before any existence
                    // check.
                    case BatchedRepoFsOperation.MoveFile:
                    case BatchedRepoFsOperation.RenameFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.SourceFilePath) ||
                                string.IsNullOrWhiteSpace(args.TargetFilePath))
                            {
                                throw new InvalidOperationException("Move/Rename file requires sourceFilePath and targetFilePath.");
                            }
                            var relSource = NormalizeRelativePath(args.SourceFilePath);
                            var relTarget = NormalizeRelativePath(args.TargetFilePath);
                            var absSource = ResolveProjectPath(projectRootFull, relSource);
                            var absTarget = ResolveProjectPath(projectRootFull, relTarget);
                            // The source must exist and the target must be free, so a move onto an
                            // existing file fails.
                            if (!System.IO.File.Exists(absSource)) throw new InvalidOperationException("Source file does not exist.");
                            if (System.IO.File.Exists(absTarget)) throw new InvalidOperationException("Target file already exists.");
                            title = Path.GetFileName(relSource);
                            pathDisp = $"{relSource} -> {relTarget}";
                            break;
                        }
                    // The new directory must not already exist.
                    case BatchedRepoFsOperation.AddDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath)) throw new InvalidOperationException("AddDirectory requires directoryPath.");
                            var relPath = NormalizeRelativePath(args.DirectoryPath);
                            var absPath = ResolveProjectPath(projectRootFull, relPath);
                            if (System.IO.Directory.Exists(absPath)) throw new InvalidOperationException("Directory already exists.");
                            // Trailing '/' is trimmed first so "src/lib/" gives the title "lib"
                            // rather than an empty name.
                            title = Path.GetFileName(relPath.TrimEnd('/'));
                            pathDisp = relPath;
                            break;
                        }
                    // Deleting a directory needs an explicit confirmation flag and an empty
                    // directory.
                    case BatchedRepoFsOperation.DeleteDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath)) throw new InvalidOperationException("DeleteDirectory requires directoryPath.");
                            // Only a true value passes, so a null ConfirmDelete also fails.
                            if (args.ConfirmDelete != true) throw new InvalidOperationException("DeleteDirectory requires confirmDelete=true.");
                            var relPath = NormalizeRelativePath(args.DirectoryPath);
                            var absPath = ResolveProjectPath(projectRootFull, relPath);
                            if (!System.IO.Directory.Exists(absPath)) throw new InvalidOperationException("Directory does not exist.");
                            // Any file or subdirectory inside makes the operation fail.
                            if (System.IO.Directory.EnumerateFileSystemEntries(absPath).Any()) throw new InvalidOperationException("DeleteDirectory only supports empty directories.");
                            title = Path.GetFileName(relPath.TrimEnd('/'));
                            pathDisp = relPath;
                            break;
                        }
                    // Uses the same rules as file moves, applied to directories: the source
                    // directory must exist and the target directory must not.
                    case BatchedRepoFsOperation.MoveDirectory:
                    case BatchedRepoFsOperation.RenameDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.SourceDirectoryPath) || string.IsNullOrWhiteSpace(args.TargetDirectoryPath))
                                throw new InvalidOperationException("Move/Rename directory requires sourceDirectoryPath and targetDirectoryPath.");
                            var relSource = NormalizeRelativePath(args.SourceDirectoryPath);
                            var relTarget = NormalizeRelativePath(args.TargetDirectoryPath);
                            var absSource = ResolveProjectPath(projectRootFull, relSource);
                            var absTarget = ResolveProjectPath(projectRootFull, relTarget);
                            if (!System.IO.Directory.Exists(absSource)) throw new InvalidOperationException("Source directory does not exist.");
                            if (System.IO.Directory.Exists(absTarget)) throw new InvalidOperationException("Target directory already exists.");
                            title = Path.GetFileName(relSource.TrimEnd('/'));
                            pathDisp = $"{relSource} -> {relTarget}";
                            break;
                        }
                    default:
                        throw new InvalidOperationException($"Unsupported operation: {op.Operation}");
                }

                // Index ties each preview item back to its position in request.Operations.
                response.Items.Add(new BatchedRepoFsPreviewItemDto
                {
                    Index = i,
                    Operation = op.Operation,
                    Title = title ?? op.Operation.ToString(),
                    ActionTag = ActionTagForOperation(op.Operation),
                    PathDisplay = pathDisp ?? string.Empty,
                    OriginalContent = originalContent,
                    NewContent = newContent
                });
            }
            catch (Exception ex)
            {
                // The exception message goes into the failure entry. The summary names the
                // operation, or the index when the operation itself is null.
                response.Failures.Add(new BatchedRepoFsPreviewFailureDto
                {
                    Index = i,
                    Summary = op == null ? $"(null op @ {i})" : op.Operation.ToString(),
                    Error = ex.Message
                });
            }
        }

        // Success is set once the loop ends, even when some operations were recorded in Failures,
        // so callers need to check Failures per index.
        response.Success = true;
        return response;
    }
}
