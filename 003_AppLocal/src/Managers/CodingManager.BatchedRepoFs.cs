/*
 * Validates and applies a batch of file and directory edits inside one project, then regenerates
 * generated code for what changed. BatchedRepoFs works in two passes. First, a dry run replays
 * every operation against two in-memory maps of planned existence, touching no disk, so later
 * operations see the effect of earlier ones. Second, it executes each operation, pushing an undo
 * closure and keeping backups under a per-call temp folder, and queues regeneration requests that
 * run only after every operation succeeds. Any exception unwinds the undo stack.
 * ApplyQueuedRegenerationAsync maps regenerated file names back to operation indexes, and
 * RenameFile performs a single move plus regeneration outside the batch.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.RepoFs;
using App.ServiceInvoker.Attributes;
using System.IO;
using App.Local.Managers;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.Extensions.Logging;

namespace App.Local.Managers
{
    public partial class CodingManager : App.ServiceInvoker.Interfaces.IManagerService
    {
        /// <summary>
        /// Executes a batch of repository filesystem/code edits as one atomic operation set.
        /// If any operation fails, all previously-applied operations in the batch are rolled back.
        /// </summary>
        [RequireAuthenticated]
        public async Task<BatchedRepoFsResponseDto> BatchedRepoFs(BatchedRepoFsRequestDto request)
        {
            // The localizer is used only for the missing-project message here; the batch's other
            // validation errors are plain English strings.
            var t = await _localizerFactory.CreateAsync();
            // Success starts false and is set true only once execution and regeneration finish, so
            // every early return below reports failure.
            var response = new BatchedRepoFsResponseDto { Success = false };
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

            // A null index list means no filtering. Otherwise only listed positions survive, and
            // the survivors are renumbered from zero. For example, operations [A, B, C] with
            // accepted [2, 0, 0] become [A, C], so C reports Index 1 in the results. Duplicate
            // indexes collapse in the set, and out-of-range indexes match nothing.
            if (request.AcceptedOperationIndexes != null)
            {
                var accepted = new HashSet<int>(request.AcceptedOperationIndexes);
                request.Operations = request.Operations
                    .Select((op, idx) => new { op, idx })
                    .Where(x => accepted.Contains(x.idx))
                    .Select(x => x.op)
                    .ToList();

                // An empty accepted list, or one whose indexes are all out of range, filters
                // everything away and ends the call here.
                if (request.Operations.Count == 0)
                {
                    response.Error = "No operations were accepted.";
                    return response;
                }
            }


            // Every relative path in the batch, in both passes, is resolved against this root.
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            // The absolute root is the fallback parent when Path.GetDirectoryName returns null,
            // which happens for a root path.
            var projectRootFull = Path.GetFullPath(projectRoot);
            // These two maps hold the simulated state after each dry-run step, keyed by full path
            // with case-insensitive comparison, so "A.cs" and "a.cs" share one entry. They are
            // passed to the existence helpers so that an earlier operation's add or delete counts
            // for later operations in the same batch.
            var plannedFileExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var plannedDirExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            // Dry-run phase: no filesystem mutations here. All safe/no-op style validation
            // should happen in this block before we touch disk.
            try
            {
                // The first failing check throws, and the catch below turns its message into
                // response.Error before anything on disk changes. Messages carry the operation
                // index so the caller can locate the bad entry.
                for (int i = 0; i < request.Operations.Count; i++)
                {
                    var op = request.Operations[i];
                    if (op == null)
                    {
                        throw new InvalidOperationException($"Operation at index {i} is null.");
                    }

                    // A null Args becomes an empty DTO, so the per-case whitespace checks report a
                    // missing path instead of failing on a null reference.
                    var args = op.Args ?? new BatchedRepoFsToolArgsDto();
                    // A non-empty generated-path warning rejects the whole batch before the
                    // operation type is even considered.
                    var generatedWarning = GetGeneratedPathWarning(args);
                    if (!string.IsNullOrWhiteSpace(generatedWarning))
                    {
                        throw new InvalidOperationException(generatedWarning);
                    }
                    switch (op.Operation)
                    {
                        case BatchedRepoFsOperation.AddDirectory:
                        {
                            // Create-only semantics: fail on no-op/existing target instead of ignoring it.
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                            {
                                throw new InvalidOperationException($"AddDirectory requires directoryPath (index {i}).");
                            }

                            // For example, AddDirectory "Lib" followed by AddFile "Lib/A.cs"
                            // passes, because marking "Lib" as planned satisfies the file's parent
                            // check even though the folder is not on disk yet.
                            var fullPath = ResolveProjectPath(projectRoot, args.DirectoryPath);
                            if (DirectoryExists(plannedDirExists, plannedFileExists, fullPath))
                            {
                                throw new InvalidOperationException($"Directory already exists: {args.DirectoryPath} (index {i}).");
                            }

                            SetDirStateExists(plannedDirExists, fullPath, true);
                            break;
                        }
                        case BatchedRepoFsOperation.DeleteDirectory:
                        {
                            // Keep deletion intentionally conservative:
                            // - require explicit confirm flag
                            // - only allow empty directories (no recursive wipes)
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                            {
                                throw new InvalidOperationException($"DeleteDirectory requires directoryPath (index {i}).");
                            }
                            if (args.ConfirmDelete != true)
                            {
                                throw new InvalidOperationException($"DeleteDirectory requires confirmDelete=true (index {i}).");
                            }
                            var fullPath = ResolveProjectPath(projectRoot, args.DirectoryPath);
                            if (!DirectoryExists(plannedDirExists, plannedFileExists, fullPath))
                            {
                                throw new InvalidOperationException($"Directory not found: {args.DirectoryPath} (index {i}).");
                            }
                            // The emptiness check reads the real directory, not the planned maps.
                            if (Directory.EnumerateFileSystemEntries(fullPath).Any())
                            {
                                throw new InvalidOperationException($"DeleteDirectory only supports empty directories: {args.DirectoryPath} (index {i}).");
                            }
                            // Marking the directory as gone makes a later operation in the batch
                            // that targets it fail with "not found".
                            SetDirStateExists(plannedDirExists, fullPath, false);
                            break;
                        }
                        case BatchedRepoFsOperation.AddFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                            {
                                throw new InvalidOperationException($"AddFile requires filePath (index {i}).");
                            }
                            var fullPath = ResolveProjectPath(projectRoot, args.FilePath);
                            if (FileExists(plannedDirExists, plannedFileExists, fullPath))
                            {
                                throw new InvalidOperationException($"File already exists: {args.FilePath} (index {i}).");
                            }
                            // Parent existence is accepted from either the planned maps or the
                            // real disk.
                            var parent = Path.GetDirectoryName(fullPath) ?? projectRootFull;
                            if (!DirectoryExists(plannedDirExists, plannedFileExists, parent) && !Directory.Exists(parent))
                            {
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {i}).");
                            }
                            SetFileStateExists(plannedFileExists, fullPath, true);
                            break;
                        }
                        case BatchedRepoFsOperation.EditFile:
                        case BatchedRepoFsOperation.ReplaceFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                            {
                                throw new InvalidOperationException($"{op.Operation} requires filePath (index {i}).");
                            }
                            var fullPath = ResolveProjectPath(projectRoot, args.FilePath);
                            // ReplaceFile may create a missing file, while EditFile must target a
                            // file that exists on disk or was planned by an earlier operation.
                            bool canCreateIfMissing = op.Operation == BatchedRepoFsOperation.ReplaceFile;
                            if (!canCreateIfMissing && !FileExists(plannedDirExists, plannedFileExists, fullPath))
                            {
                                throw new InvalidOperationException($"File not found: {args.FilePath} (index {i}).");
                            }
                            // Creating is allowed only when the parent folder is in place, so a
                            // ReplaceFile on "New/A.cs" needs "New" to exist or to be added
                            // earlier in the batch.
                            string? parent = Path.GetDirectoryName(fullPath) ?? projectRootFull;
                            bool parentExists = DirectoryExists(plannedDirExists, plannedFileExists, parent) || Directory.Exists(parent);
                            if (!parentExists)
                            {
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {i}).");
                            }

                            // This content check applies only to EditFile. A ReplaceFile with
                            // neither a diff nor content passes, and execution then writes an
                            // empty file.
                            if (!canCreateIfMissing && string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                            {
                                throw new InvalidOperationException($"{op.Operation} requires unifiedDiff or newContent (index {i}).");
                            }
                            // After an edit or replace, the file counts as existing, so a later
                            // AddFile on the same path is rejected.
                            SetFileStateExists(plannedFileExists, fullPath, true);
                            break;
                        }
                        case BatchedRepoFsOperation.DeleteFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                            {
                                throw new InvalidOperationException($"DeleteFile requires filePath (index {i}).");
                            }
                            var fullPath = ResolveProjectPath(projectRoot, args.FilePath);
                            // Deleting a file that an earlier operation added in this batch
                            // passes, because the planned map reports it as present.
                            if (!FileExists(plannedDirExists, plannedFileExists, fullPath))
                            {
                                throw new InvalidOperationException($"File not found: {args.FilePath} (index {i}).");
                            }
                            SetFileStateExists(plannedFileExists, fullPath, false);
                            break;
                        }
                        case BatchedRepoFsOperation.RenameFile:
                        case BatchedRepoFsOperation.MoveFile:
                        {
                            // Rename and move share one validation because both are a single move
                            // from source to target.
                            if (string.IsNullOrWhiteSpace(args.SourceFilePath) || string.IsNullOrWhiteSpace(args.TargetFilePath))
                            {
                                throw new InvalidOperationException($"{op.Operation} requires sourceFilePath and targetFilePath (index {i}).");
                            }
                            var srcFull = ResolveProjectPath(projectRoot, args.SourceFilePath);
                            var tgtFull = ResolveProjectPath(projectRoot, args.TargetFilePath);
                            if (!FileExists(plannedDirExists, plannedFileExists, srcFull))
                            {
                                throw new InvalidOperationException($"Source file not found: {args.SourceFilePath} (index {i}).");
                            }
                            if (FileExists(plannedDirExists, plannedFileExists, tgtFull))
                            {
                                throw new InvalidOperationException($"Target file already exists: {args.TargetFilePath} (index {i}).");
                            }
                            var tgtParent = Path.GetDirectoryName(tgtFull) ?? projectRootFull;
                            if (!DirectoryExists(plannedDirExists, plannedFileExists, tgtParent) && !Directory.Exists(tgtParent))
                            {
                                throw new InvalidOperationException($"Target directory does not exist for file: {args.TargetFilePath} (index {i}).");
                            }
                            // Moving the planned entry means that after renaming a.cs to b.cs, a
                            // later AddFile a.cs passes, while a second rename from a.cs fails as
                            // source not found.
                            SetFileStateExists(plannedFileExists, srcFull, false);
                            SetFileStateExists(plannedFileExists, tgtFull, true);
                            break;
                        }
                        case BatchedRepoFsOperation.RenameDirectory:
                        case BatchedRepoFsOperation.MoveDirectory:
                        {
                            // Directory rename/move is a single rename-style operation.
                            // It validates source exists, target missing, and target parent path.
                            if (string.IsNullOrWhiteSpace(args.SourceDirectoryPath) || string.IsNullOrWhiteSpace(args.TargetDirectoryPath))
                            {
                                throw new InvalidOperationException($"{op.Operation} requires sourceDirectoryPath and targetDirectoryPath (index {i}).");
                            }
                            var srcFull = ResolveProjectPath(projectRoot, args.SourceDirectoryPath);
                            var tgtFull = ResolveProjectPath(projectRoot, args.TargetDirectoryPath);
                            // Source and target are checked through the planned maps, so a
                            // directory added or renamed earlier in the batch can be moved again
                            // here.
                            if (!DirectoryExists(plannedDirExists, plannedFileExists, srcFull))
                            {
                                throw new InvalidOperationException($"Source directory not found: {args.SourceDirectoryPath} (index {i}).");
                            }
                            if (DirectoryExists(plannedDirExists, plannedFileExists, tgtFull))
                            {
                                throw new InvalidOperationException($"Target directory already exists: {args.TargetDirectoryPath} (index {i}).");
                            }
                            var tgtParent = Path.GetDirectoryName(tgtFull) ?? projectRootFull;
                            if (!DirectoryExists(plannedDirExists, plannedFileExists, tgtParent) && !Directory.Exists(tgtParent))
                            {
                                throw new InvalidOperationException($"Target parent directory does not exist: {args.TargetDirectoryPath} (index {i}).");
                            }
                            SetDirStateExists(plannedDirExists, srcFull, false);
                            SetDirStateExists(plannedDirExists, tgtFull, true);
                            break;
                        }
                        default:
                            throw new InvalidOperationException($"Unsupported operation: {op.Operation} (index {i}).");
                    }
                }
            }
            catch (Exception ex)
            {
                // Validation failures return without touching disk or creating the temp folder;
                // Results stay empty in this case.
                response.Error = ex.Message;
                return response;
            }

            // Execution phase: each successful mutation pushes an undo closure used by FatalRollback.
            var undoStack = new Stack<Func<Task>>();
            // Each entry records the operation index, its kind, its normalized relative path and a
            // set of parent folders. Regeneration runs only after the loop completes, so a batch
            // that fails never regenerates.
            var regenRequests = new List<(int OperationIndex, BatchedRepoFsOperation Operation, string RelativePath, HashSet<string> ParentFolders)>();
            // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps concurrent calls from
            // sharing backup folders.
            var tempRoot = Path.Combine(Path.GetTempPath(), "rIDE", "repo-fs-batch", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try
            {
                // Execution walks the same filtered list in the same order as the dry run, so the
                // index i in backups, results and regeneration requests matches the dry-run
                // messages.
                for (int i = 0; i < request.Operations.Count; i++)
                {
                    var op = request.Operations[i];
                    var args = op.Args ?? new BatchedRepoFsToolArgsDto();
                    // Summary defaults to the operation name and is replaced with a path-bearing
                    // text only on success.
                    var opResult = new BatchedRepoFsOperationResultDto
                    {
                        Index = i,
                        Operation = op.Operation,
                        Success = false,
                        Summary = op.Operation.ToString()
                    };
                    try
                    {
                        switch (op.Operation)
                        {
                            case BatchedRepoFsOperation.AddDirectory:
                            {
                                // Paths are normalized before resolving, and the normalized
                                // relative form is what summaries and regeneration requests
                                // receive.
                                var rel = NormalizeBackendAliasPath(args.DirectoryPath);
                                var full = ResolveProjectPath(projectRoot, rel);
                                // CreateDirectory also creates any missing intermediate folders.
                                Directory.CreateDirectory(full);
                                // Undo phase for directory creation: remove only if still empty.
                                undoStack.Push(async () => await DeleteDirectoryIfEmptyAsync(full));
                                opResult.Success = true;
                                opResult.Summary = "AddDirectory " + rel;
                                QueueRegenForApiPath(regenRequests, i, op.Operation, rel);
                                break;
                            }
                            case BatchedRepoFsOperation.DeleteDirectory:
                            {
                                var rel = NormalizeBackendAliasPath(args.DirectoryPath);
                                var full = ResolveProjectPath(projectRoot, rel);
                                // Undo for delete-directory uses a copy-to-temp backup
                                // and restores by copying back.
                                var backup = Path.Combine(tempRoot, $"dir-{i}-{Guid.NewGuid():N}");
                                // The regeneration request is queued before the copy. If the copy
                                // or delete throws, the request stays queued, but regeneration only runs
                                // after every operation has succeeded.
                                QueueRegenForApiPath(regenRequests, i, op.Operation, rel);
                                    
                                // Copying into the temp folder before deleting keeps the contents
                                // recoverable until the finally block removes tempRoot; unlike a
                                // move, a copy also works when the temp folder is on another volume.
                                _fileSystemAccessor.CopyDirectory(full, backup);
                                Directory.Delete(full, recursive: true);
                                // The closure captures backup and full, so it restores from this
                                // operation's own copy under tempRoot.
                                undoStack.Push(async () =>
                                {
                                    // If target already exists, do not overwrite.
                                    if (!Directory.Exists(full))
                                    {
                                        _fileSystemAccessor.CopyDirectory(backup, full);
                                    }
                                });
                                
                                opResult.Success = true;
                                opResult.Summary = "DeleteDirectory " + rel;
                                
                                break;
                            }
                            case BatchedRepoFsOperation.AddFile:
                            {
                                var rel = NormalizeBackendAliasPath(args.FilePath);
                                // The generated-file guard is repeated here on the normalized
                                // path, because normalization can change the path the dry run saw.
                                EnsureNotGeneratedFilePath(rel);

                                var full = ResolveProjectPath(projectRoot, rel);
                                // WriteAllText creates the file or overwrites it, and null content
                                // yields an empty file.
                                File.WriteAllText(full, args.NewContent ?? string.Empty);
                                // Undo for add-file: remove created file.
                                undoStack.Push(async () => await DeleteFileIfExistsAsync(full));
                                QueueRegenForApiPath(regenRequests, i, op.Operation, rel);
                                
                                opResult.Success = true;
                                opResult.Summary = "AddFile " + rel;
                                
                                break;
                            }
                            case BatchedRepoFsOperation.EditFile:
                            {
                                var rel = NormalizeBackendAliasPath(args.FilePath);
                                EnsureNotGeneratedFilePath(rel);
                                var full = ResolveProjectPath(projectRoot, rel);
                                // Snapshot old content before any edit so undo can restore exactly.
                                var backup = Path.Combine(tempRoot, $"file-{i}-{Guid.NewGuid():N}");
                                // The dry run may have passed on a planned entry, so the disk is
                                // checked again before copying the backup.
                                if (!File.Exists(full))
                                {
                                    throw new InvalidOperationException("File not found: " + rel);
                                }
                                File.Copy(full, backup, overwrite: true);
                                // The undo is pushed before the content changes, so if the diff
                                // engine throws below, rollback still copies the original bytes
                                // back.
                                undoStack.Push(async () =>
                                {
                                    await Task.Yield();
                                    File.Copy(backup, full, overwrite: true);
                                });
                                // NewContent wins over a diff: the diff is applied only when
                                // NewContent is null, so supplying both simply writes NewContent.
                                if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                {
                                    var original = File.ReadAllText(full);

                                    // The file path is passed to the diff engine along with the
                                    // text and the diff.
                                    string altered = _diffEngine.ApplyUnifiedDiff(original, args.UnifiedDiff, rel);

                                    File.WriteAllText(full, altered);
                                }
                                else if (args.NewContent != null)
                                {
                                    File.WriteAllText(full, args.NewContent);
                                }
                                else
                                {
                                    throw new InvalidOperationException("EditFile requires unifiedDiff or newContent: " + rel);
                                }
                                QueueRegenForApiPath(regenRequests, i, op.Operation, rel);
                                opResult.Success = true;
                                opResult.Summary = "EditFile " + rel;
                                break;
                            }
                            case BatchedRepoFsOperation.ReplaceFile:
                            {
                                var rel = NormalizeBackendAliasPath(args.FilePath);
                                EnsureNotGeneratedFilePath(rel);
                                var full = ResolveProjectPath(projectRoot, rel);
                                var backup = Path.Combine(tempRoot, $"file-{i}-{Guid.NewGuid():N}");
                                // Whether the file existed is captured by the closure, so undo
                                // either restores the backup or deletes the file that this replace
                                // created.
                                bool existed = File.Exists(full);
                                if (existed)
                                {
                                    File.Copy(full, backup, overwrite: true);
                                }
                                // Undo for replace handles both cases:
                                // - existed: restore prior bytes
                                // - created during replace: delete newly-created file
                                undoStack.Push(async () =>
                                {
                                    if (existed)
                                    {
                                        File.Copy(backup, full, overwrite: true);
                                    }
                                    else
                                    {
                                        await DeleteFileIfExistsAsync(full);
                                    }
                                });
                                // A diff needs existing text to patch, so ReplaceFile rejects a
                                // diff on a missing file even though it may create files with full
                                // content.
                                if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                {
                                    if (!File.Exists(full))
                                    {
                                        throw new InvalidOperationException("Cannot apply unified diff because file does not exist: " + rel);
                                    }

                                    var original = File.ReadAllText(full);

                                    string altered = _diffEngine.ApplyUnifiedDiff(original, args.UnifiedDiff, rel);

                                    File.WriteAllText(full, altered);
                                }
                                else
                                {
                                    // With no diff and no content, the target becomes an empty
                                    // file, matching the dry run, which allows this case.
                                    File.WriteAllText(full, args.NewContent ?? string.Empty);
                                }
                                QueueRegenForApiPath(regenRequests, i, op.Operation, rel);
                                opResult.Success = true;
                                opResult.Summary = "ReplaceFile " + rel;
                                break;
                            }
                            case BatchedRepoFsOperation.DeleteFile:
                            {
                                var rel = NormalizeBackendAliasPath(args.FilePath);
                                EnsureNotGeneratedFilePath(rel);
                                var full = ResolveProjectPath(projectRoot, rel);
                                var backup = Path.Combine(tempRoot, $"file-{i}-{Guid.NewGuid():N}");

                                // DeleteFile goes through RegenQueueOrFatal, which records the
                                // manager classes of the file while it still exists, so the
                                // generated files of a deleted manager are removed below.
                                await RegenQueueOrFatal(regenRequests, request.ProjectName, i, op.Operation, rel);

                                // The file is moved into tempRoot rather than deleted, so undo can
                                // move it back. On success, the finally block removes the backup
                                // together with tempRoot.
                                File.Move(full, backup);
                                undoStack.Push(async () =>
                                {
                                    // Restoring is skipped when something now occupies the
                                    // original path, so rollback never overwrites it.
                                    if (!File.Exists(full))
                                    {
                                        File.Move(backup, full);
                                    }
                                    else
                                    {
                                        _logger.LogWarning("Skipping delete rollback restore because target file already exists: {FilePath}", full);
                                    }
                                });

                                opResult.Success = true;
                                opResult.Summary = "DeleteFile " + rel;
                               
                                break;
                            }
                            case BatchedRepoFsOperation.RenameFile:
                            case BatchedRepoFsOperation.MoveFile:
                            {
                                var srcRel = NormalizeBackendAliasPath(args.SourceFilePath);
                                var tgtRel = NormalizeBackendAliasPath(args.TargetFilePath);
                                
                                EnsureNotGeneratedFilePath(srcRel);
                                EnsureNotGeneratedFilePath(tgtRel);

                                var srcFull = ResolveProjectPath(projectRoot, srcRel);
                                var tgtFull = ResolveProjectPath(projectRoot, tgtRel);
                                // Move semantics are equivalent across rename/move.
                                QueueRegenForApiPath(regenRequests, i, op.Operation, tgtRel);
                                
                                // File.Move fails if the target already exists, which the dry run
                                // ruled out unless the disk changed in between.
                                File.Move(srcFull, tgtFull);
                                
                                // The undo moves the file back, reversing the path change.
                                undoStack.Push(async () => 
                                {
                                    await Task.Yield();
                                    File.Move(tgtFull, srcFull); 
                                });

                                opResult.Success = true;
                                opResult.Summary = $"{op.Operation} {srcRel} -> {tgtRel}";
                                break;
                            }
                            case BatchedRepoFsOperation.RenameDirectory:
                            case BatchedRepoFsOperation.MoveDirectory:
                            {
                                var srcRel = NormalizeBackendAliasPath(args.SourceDirectoryPath);
                                var tgtRel = NormalizeBackendAliasPath(args.TargetDirectoryPath);

                                var srcFull = ResolveProjectPath(projectRoot, srcRel);
                                var tgtFull = ResolveProjectPath(projectRoot, tgtRel);
                                // Regeneration for a directory move is keyed on the new directory
                                // path.
                                QueueRegenForApiPath(regenRequests, i, op.Operation, tgtRel);
                                // Directory.Move carries the whole subtree, including files the
                                // dry run did not track individually.
                                Directory.Move(srcFull, tgtFull);
                                undoStack.Push(async () =>
                                {
                                    await Task.Yield();
                                    Directory.Move(tgtFull, srcFull);
                                });
                                opResult.Success = true;
                                opResult.Summary = $"{op.Operation} {srcRel} -> {tgtRel}";
                                break;
                            }
                            default:
                                throw new InvalidOperationException($"Unsupported operation: {op.Operation} (index {i}).");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing operation is recorded with its error before rethrowing, so
                        // Results holds every successful operation plus the one that stopped the
                        // batch, and the outer catch starts rollback.
                        opResult.Success = false;
                        opResult.Error = ex.Message;
                        response.Results.Add(opResult);
                        throw;
                    }
                    // Results are added in execution order, which matches the dry-run indexes.
                    response.Results.Add(opResult);
                }

                // Regeneration sits inside the same try, so an exception thrown during codegen
                // also rolls back every filesystem change in the batch.
                var regeneratedByIndex = await ApplyQueuedRegenerationAsync(request.ProjectName, regenRequests);
                foreach (var result in response.Results)
                {
                    // Names are de-duplicated case-insensitively per operation, so a file reported
                    // twice for the same index appears once.
                    if (regeneratedByIndex.TryGetValue(result.Index, out var files) && files.Any())
                    {
                        result.RegeneratedFiles.AddRange(files.Distinct(StringComparer.OrdinalIgnoreCase));
                    }
                }
                // Success is set only after all operations and the regeneration step have
                // completed.
                response.Success = true;
                response.Error = null;
            }
            catch (Exception ex)
            {
                // The undo stack is a Stack, so popping it yields the most recent operation first,
                // restoring later changes before earlier ones.
                await FatalRollbackAsync(undoStack, ex, response);
            }
            finally
            {
                // Always clean temp snapshots after success/failure/rollback decisions.
                try
                {
                    // A failure to clean up is only logged, so the response that was already
                    // decided is still returned.
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, recursive: true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "BatchedRepoFs cleanup failed deleting temp directory: {TempDir}", tempRoot);
                }
            }

            // The same response object carries either the success results or the error and results
            // filled in by rollback.
            return response;
        }

        /// <summary>
        /// Returns, for each operation index, the generated files regenerated because of that
        /// operation, and an empty map when nothing was queued.
        /// </summary>
        private async Task<Dictionary<int, List<string>>> ApplyQueuedRegenerationAsync(
            string projectName,
            List<(int OperationIndex, BatchedRepoFsOperation Operation, string RelativePath, HashSet<string> ParentFolders)> regenRequests)
        {
            var regeneratedByIndex = new Dictionary<int, List<string>>();
            // With no requests, the codegen workspace is never initialized.
            if (regenRequests == null || regenRequests.Count == 0)
            {
                return regeneratedByIndex;
            }
            // The workspace is initialized once per batch, before any of the regeneration calls
            // below.
            await InitializeCodegenWorkspaceAsync(projectName);

            // Configured folder paths are normalized the same way as request paths, so the folder
            // tests compare like with like.
            var enumsDir = NormalizeRelativePath(_global.EnumsDirRelative);
            var dtoDir = NormalizeRelativePath(_global.DtosDirRelative);

            var touchesEnums = regenRequests.Any(r => IsPathUnderFolder(NormalizeRelativePath(r.RelativePath), enumsDir));
            var touchesDtos = regenRequests.Any(r => IsPathUnderFolder(NormalizeRelativePath(r.RelativePath), dtoDir));
            // Manager regeneration is needed when a request carries parent folders or when its
            // path resolves to a manager service.
            var touchesManagers = regenRequests.Any(r => r.ParentFolders.Count > 0 || TryGetManagerService(r.RelativePath) != null);

            var regeneratedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var managerRegeneratedByIndex = new Dictionary<int, List<string>>();

            // Enum changes take precedence: they regenerate enums and DTOs together, and the
            // DTO-only pass runs only when no enum file was touched.
            if (touchesEnums)
            {
                foreach (var f in await RegenerateEnumsAndDtosIfChangedAsync())
                {
                    regeneratedFiles.Add(f);
                }
            }
            else if (touchesDtos)
            {
                foreach (var f in await RegenerateDtosIfChangedAsync())
                {
                    regeneratedFiles.Add(f);
                }
            }

            if (touchesManagers)
            {
                // Each request is handled separately, so the files each one produces can be
                // attributed to its own operation index.
                foreach (var req in regenRequests)
                {
                    var changedForRequest = new List<string>();
                    var service = TryGetManagerService(req.RelativePath);
                    if (service != null)
                    {
                        // The full path for manager regeneration is built from the global root
                        // directory, not from the project root used by the batch.
                        var fullPath = Path.Combine(_global.RootDir, req.RelativePath);
                        changedForRequest.AddRange(await RegenerateManagersForFileIfChangedAsync(fullPath, service.Name));
                        foreach (var f in changedForRequest)
                        {
                            regeneratedFiles.Add(f);
                        }
                    }
                    // Files removed for the request's parent folders count as changes both
                    // globally and for this request.
                    var folderChanged = DeleteGeneratedManagerFiles(req.ParentFolders);
                    foreach (var f in folderChanged)
                    {
                        regeneratedFiles.Add(f);
                        changedForRequest.Add(f);
                    }
                    if (changedForRequest.Count > 0)
                    {
                        // Only requests that produced changes get an entry, so a later lookup miss
                        // means nothing changed for that index.
                        managerRegeneratedByIndex[req.OperationIndex] = changedForRequest;
                    }
                }
            }

            // The enum, DTO and manager branches are exclusive per request. For example, requests
            // [0: Enums/Color.cs, 1: Dtos/Order.cs] run the enum pass, so index 0 gets Enums.ts
            // and AppDtos.ts if they were regenerated, and index 1 gets AppDtos.ts. A request
            // under the enum or DTO folder reports only those files, even if manager regeneration
            // recorded files for its index.
            foreach (var req in regenRequests)
            {
                var normalized = NormalizeRelativePath(req.RelativePath);
                var changed = new List<string>();
                if (touchesEnums && IsPathUnderFolder(normalized, enumsDir))
                {
                    if (regeneratedFiles.Contains("Enums.ts"))
                    {
                        changed.Add("Enums.ts");
                    }
                    if (regeneratedFiles.Contains("AppDtos.ts"))
                    {
                        changed.Add("AppDtos.ts");
                    }
                }
                else if (touchesDtos && IsPathUnderFolder(normalized, dtoDir))
                {
                    if (regeneratedFiles.Contains("AppDtos.ts"))
                    {
                        changed.Add("AppDtos.ts");
                    }
                }
                else if (touchesManagers && managerRegeneratedByIndex.TryGetValue(req.OperationIndex, out var managerChanged))
                {
                    // Manager results were already grouped per index in the manager loop, so they
                    // are copied over as they are.
                    changed.AddRange(managerChanged);
                }

                if (changed.Count > 0)
                {
                    // Several requests can share one operation index, so files for that index are
                    // appended to one list rather than replacing it.
                    if (!regeneratedByIndex.TryGetValue(req.OperationIndex, out var list))
                    {
                        list = new List<string>();
                        regeneratedByIndex[req.OperationIndex] = list;
                    }
                    list.AddRange(changed);
                }
            }

            return regeneratedByIndex;
        }

        /// <summary>
        /// Renames or moves a backend file and regenerates the associated front-end backend model.
        /// </summary>
        /// <param name="request">Rename request containing old and new relative paths.</param>
        /// <returns>Operation result payload.</returns>
        [RequireAuthenticated]
        public async Task<CSharpApiGenerationResultDto> RenameFile(RenameFileRequestDto request)
        {
            // This is a single rename outside the batch machinery: it keeps no undo stack and uses
            // no temp backups.
            var t = await _localizerFactory.CreateAsync();
            var result = new CSharpApiGenerationResultDto();

            try
            {
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

                var sourcePath = ResolveProjectPath(projectRoot, request.SourceRelativeFilePath);
                var targetPath = ResolveProjectPath(projectRoot, request.TargetRelativeFilePath);

                // When both paths are generated files, the message names the source path, because
                // it is checked first.
                if (IsGeneratedTsFile(request.SourceRelativeFilePath) || IsGeneratedTsFile(request.TargetRelativeFilePath))
                {
                    var fileName = IsGeneratedTsFile(request.SourceRelativeFilePath)
                        ? request.SourceRelativeFilePath
                        : request.TargetRelativeFilePath;
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, fileName));
                }

                // Source and target are checked on disk directly, since there is no planned state
                // to consult here.
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(string.Format(t.T(LocalStringKey.File_SourceFileNotFound), request.SourceRelativeFilePath));
                }

                if (File.Exists(targetPath))
                {
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.File_TargetFileAlreadyExists), request.TargetRelativeFilePath));
                }

                // The move happens before regeneration, so if regeneration throws, the catch
                // reports failure while the file stays at the target path.
                File.Move(sourcePath, targetPath);

                // Regeneration runs for the target path only, where the file now lives.
                var regenResult = await GenerateForFileAsync(
                    new GenerateFrontEndFileFromBackendRequestDto
                    {
                        ProjectName = request.ProjectName,
                        RelativeFilePath = request.TargetRelativeFilePath
                    });

                result.ChangedFiles.AddRange(regenResult.ChangedFiles);
                var message = string.Format(t.T(LocalStringKey.File_Renamed), request.SourceRelativeFilePath, request.TargetRelativeFilePath);
                // The localized rename message is extended with the list of regenerated files only
                // when there are any.
                if (regenResult.ChangedFiles.Any())
                {
                    message = message + " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", regenResult.ChangedFiles));
                }
                result.Success = true;
                result.Message = message;
            }
            catch (Exception ex)
            {
                // Every failure, including validation, the move and regeneration, comes back as
                // Success false with the exception message rather than being thrown to the caller.
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
