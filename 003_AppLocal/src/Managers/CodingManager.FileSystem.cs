/*
 * Handles file and directory changes and text reads and searches inside a project folder,
 * reporting most outcomes through result objects instead of exceptions. Each operation resolves
 * the project root with ProjectPathHelper, then maps the request's relative paths through
 * ResolveProjectPath, or ResolveTsFilePath for reads, before touching the disk. MoveFile refuses
 * generated TypeScript files, moves the file, then calls GenerateForFileAsync with the new path so
 * dependent front-end code is regenerated. ReadFiles feeds each item through ReadFile, which
 * chooses between a line slice and a full read. Caught exceptions become Success = false or an
 * ErrorMessage field.
 */
using Contracts.Domain;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Services;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace App.Local.Managers;

public partial class CodingManager : IManagerService
{
    /// <summary>
    /// Moves one file and then regenerates front-end code for its new location, merging the
    /// regenerated file names into the result.
    /// </summary>
    [RequireAuthenticated]
    public async Task<CSharpApiGenerationResultDto> MoveFile(MoveFileRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        var result = new CSharpApiGenerationResultDto();
        try
        {
            // Resolving the root inside the try means a bad project name comes back as Success =
            // false rather than as an exception.
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var sourcePath = ResolveProjectPath(projectRoot, request.SourceRelativeFilePath);

            var targetPath = ResolveProjectPath(projectRoot, request.TargetRelativeFilePath);

            // Both paths are checked before any existence test, so a move into or out of a
            // generated file is refused even when the source is missing.
            if (IsGeneratedTsFile(request.SourceRelativeFilePath) || IsGeneratedTsFile(request.TargetRelativeFilePath))
            {
                // When both paths are generated files, the source path is the one named in the
                // message.
                var generatedFilePath = IsGeneratedTsFile(request.SourceRelativeFilePath) ? request.SourceRelativeFilePath : request.TargetRelativeFilePath;
                throw new InvalidOperationException(GetGeneratedFileMessage(t, generatedFilePath));
            }

            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException(string.Format(t.T(LocalStringKey.File_SourceFileNotFound), request.SourceRelativeFilePath));
            }

            // File.Move without an overwrite flag throws if the target exists; this check makes
            // that case return a localized message instead of the raw IO error.
            if (File.Exists(targetPath))
            {
                throw new InvalidOperationException(string.Format(t.T(LocalStringKey.File_TargetFileAlreadyExists), request.TargetRelativeFilePath));
            }

            // The move happens before code generation. If generation then throws, the file stays
            // at its new path while the result reports failure with the exception text.
            File.Move(sourcePath, targetPath);

            // Generation is keyed on the target path, so the enum, DTO or manager branch chosen
            // follows where the file now lives.
            var codegenResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
            {
                ProjectName = request.ProjectName,
                RelativeFilePath = request.TargetRelativeFilePath
            });

            result.ChangedFiles.AddRange(codegenResult.ChangedFiles);

            var message = string.Format(t.T(LocalStringKey.File_Renamed), request.SourceRelativeFilePath, request.TargetRelativeFilePath);
            // The regenerated list is appended only when non-empty. For example, with two changed
            // files "a" and "b" the message gets a space plus the localized text filled with "a,
            // b".
            if (codegenResult.ChangedFiles.Any())
            {
                message += " " + string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", codegenResult.ChangedFiles));
            }
            result.Message = message;
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
        }

        return result;
    }

    [RequireAuthenticated]
    public async Task<OperationResultDto> AddDirectory(AddDirectoryRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        // Here the root is resolved outside the try, so an exception from GetProjectRoot reaches
        // the caller instead of becoming a failed result.
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        try
        {
            var targetPath = ResolveProjectPath(projectRoot, request.RelativeDirectoryPath);
            // Directory.CreateDirectory does nothing on an existing directory, so this check is
            // what reports the duplicate as a failure.
            if (Directory.Exists(targetPath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Directory_AlreadyExists), request.RelativeDirectoryPath)
                };
            }

            // Missing intermediate directories in the relative path are created as well.
            Directory.CreateDirectory(targetPath);

            return new OperationResultDto
            {
                Success = true,
                Message = string.Format(t.T(LocalStringKey.Directory_Added), request.RelativeDirectoryPath)
            };
        }
        catch (Exception ex)
        {
            return new OperationResultDto
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    [RequireAuthenticated]
    public async Task<OperationResultDto> DeleteDirectory(DeleteDirectoryRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        try
        {
            var targetPath = ResolveProjectPath(projectRoot, request.RelativeDirectoryPath);
            // Existence is tested before confirmation, so a missing directory reports not-found
            // even when ConfirmDelete is false.
            if (!Directory.Exists(targetPath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Directory_NotFound), request.RelativeDirectoryPath)
                };
            }

            // Without ConfirmDelete nothing is removed and the caller gets the
            // confirmation-required message.
            if (!request.ConfirmDelete)
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Directory_DeleteConfirmationRequired)
                };
            }

            // The recursive flag removes all files and subdirectories; without it a non-empty
            // directory would throw.
            Directory.Delete(targetPath, true);

            return new OperationResultDto
            {
                Success = true,
                Message = string.Format(t.T(LocalStringKey.Directory_Deleted), request.RelativeDirectoryPath)
            };
        }
        catch (Exception ex)
        {
            return new OperationResultDto
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    [RequireAuthenticated]
    public async Task<OperationResultDto> MoveDirectory(MoveDirectoryRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        try
        {
            var sourcePath = ResolveProjectPath(projectRoot, request.SourceRelativeDirectoryPath);
            var targetPath = ResolveProjectPath(projectRoot, request.TargetRelativeDirectoryPath);
            if (!Directory.Exists(sourcePath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Directory_SourceNotFound), request.SourceRelativeDirectoryPath)
                };
            }

            // Directory.Move throws when the target exists; checking first returns a localized
            // message naming the target.
            if (Directory.Exists(targetPath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Directory_TargetAlreadyExists), request.TargetRelativeDirectoryPath)
                };
            }

            // Moving across volumes throws an IOException, which the catch below turns into a
            // failed result with the raw message.
            Directory.Move(sourcePath, targetPath);

            return new OperationResultDto
            {
                Success = true,
                Message = string.Format(t.T(LocalStringKey.Directory_Moved), request.SourceRelativeDirectoryPath, request.TargetRelativeDirectoryPath)
            };
        }
        catch (Exception ex)
        {
            return new OperationResultDto
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Takes the same request type and runs the same steps as MoveDirectory, including the
    /// Directory_Moved success message.
    /// </summary>
    [RequireAuthenticated]
    public async Task<OperationResultDto> RenameDirectory(MoveDirectoryRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

        try
        {
            var sourcePath = ResolveProjectPath(projectRoot, request.SourceRelativeDirectoryPath);
            var targetPath = ResolveProjectPath(projectRoot, request.TargetRelativeDirectoryPath);
            if (!Directory.Exists(sourcePath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Directory_SourceNotFound), request.SourceRelativeDirectoryPath)
                };
            }

            if (Directory.Exists(targetPath))
            {
                return new OperationResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Directory_TargetAlreadyExists), request.TargetRelativeDirectoryPath)
                };
            }

            Directory.Move(sourcePath, targetPath);

            return new OperationResultDto
            {
                Success = true,
                Message = string.Format(t.T(LocalStringKey.Directory_Moved), request.SourceRelativeDirectoryPath, request.TargetRelativeDirectoryPath)
            };
        }
        catch (Exception ex)
        {
            return new OperationResultDto
            {
                Success = false,
                Message = ex.Message
            };
        }
    }


    /// <summary>
    /// Picks a regeneration path from where the file sits. Unlike the handlers above it carries no
    /// RequireAuthenticated attribute, and MoveFile calls it directly.
    /// </summary>
    public async Task<CSharpApiGenerationResultDto> GenerateForFileAsync(GenerateFrontEndFileFromBackendRequestDto request)
    {
        // The codegen workspace for the project is initialized before any branch, so every
        // regenerate call below runs against it.
        await InitializeCodegenWorkspaceAsync(request.ProjectName);

        var result = new CSharpApiGenerationResultDto();
        // Lower-casing makes the folder match case-insensitive. For example,
        // "src/Contracts.Dto/UserDto.cs" becomes "src/contracts.dto/userdto.cs" and takes the DTO
        // branch.
        var normalizedFilePath = PathUtility.NormalizePath(request.RelativeFilePath).ToLowerInvariant();

        // The enum test comes first, so a path containing both folders takes this branch, which
        // covers DTOs too.
        if (normalizedFilePath.Contains("/enums/"))
        {
            result.ChangedFiles.AddRange(await RegenerateEnumsAndDtosIfChangedAsync());
            result.Success = true;
            return result;
        }

        if (normalizedFilePath.Contains("/contracts.dto/"))
        {
            result.ChangedFiles.AddRange(await RegenerateDtosIfChangedAsync(null));
            result.Success = true;
            return result;
        }

        // The manager lookup uses the request path as given, not the lower-cased form.
        var serviceContext = TryGetManagerService(request.RelativeFilePath);
        if (serviceContext != null)
        {
            // The manager source is resolved against _global.RootDir rather than against a project
            // root from ProjectPathHelper.
            var sourcePath = Path.Combine(_global.RootDir, request.RelativeFilePath);
            // Each returned file name is joined under "src" and "api" via
            // PathUtility.CombineAndNormalize, so ChangedFiles holds paths rather than bare names.
            result.ChangedFiles.AddRange((await RegenerateManagersForFileIfChangedAsync(sourcePath, serviceContext.Name)).Select(fileName => PathUtility.CombineAndNormalize("src", "api", fileName)));
        }

        // A file that matches no branch still succeeds, with an empty ChangedFiles list.
        result.Success = true;
        return result;
    }

    [RequireAuthenticated]
    public async Task<FindInCodebaseBatchResponseDto> FindInCodebaseBatch(FindInCodebaseBatchRequestDto request)
    {
        // There is no try here, so an exception from any single search aborts the whole batch.
        var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        var batch = new FindInCodebaseBatchResponseDto();

        foreach (var r in request.Requests)
        {
            // Each query gets one result, added in request order, so results line up with the
            // requests by index.
            var (entries, message) = await _fileTextEngine.SearchAsync(root, r.Query, r.FilePath);
            batch.Results.Add(new FindInCodebaseResponseDto { Results = entries.ToList(), Message = message });
        }

        return batch;
    }

    [RequireAuthenticated]
    public async Task<ReadFilesResponseDto> ReadFiles(ReadFilesRequestDto request)
    {
        var response = new ReadFilesResponseDto();

        foreach (var item in request.Requests)
        {
            // The batch's project name overwrites each item's own value, so every read targets the
            // same project.
            item.ProjectName = request.ProjectName;

            // Each item gets its own try so one failure does not stop the rest. ReadFile handles
            // most errors itself; this catches what escapes, such as failures in path resolution
            // before ReadFile's own try.
            try
            {
                var content = await ReadFile(item);
                response.Results.Add(content);
            }
            catch (Exception ex)
            {
                // Unlike ReadFile's generic catch, this fallback reports FileExists = false.
                response.Results.Add(new FileContentDto
                {
                    Name = Path.GetFileName(item.RelativeFilePath),
                    RelativeFilePath = item.RelativeFilePath,
                    Content = null,
                    StartLine = null,
                    EndLine = null,
                    TotalLineCount = 0,
                    IsTruncated = false,
                    FileExists = false,
                    ErrorMessage = ex.Message
                });
            }
        }

        return response;
    }

    [RequireAuthenticated]
    public async Task<FileContentDto> ReadFile(ReadFileRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        // Path resolution sits outside the try, so its exceptions propagate; ReadFiles catches
        // them per item.
        var (filePath, normalizedPath) = ResolveTsFilePath(projectRoot, request.RelativeFilePath);

        try
        {
            // A missing StartLine defaults to 1, and zero or negative values are clamped to 1.
            long rawStart = request.StartLine ?? 1;
            if (rawStart < 1)
            {
                rawStart = 1;
            }

            // The long start is clamped to the int range. For example, 5000000000 becomes
            // 2147483647.
            int normalizedStart = rawStart > int.MaxValue ? int.MaxValue : (int)rawStart;
            int? normalizedEnd = null;

            // An EndLine below 1 is treated as absent and leaves normalizedEnd null.
            if (request.EndLine.HasValue && request.EndLine.Value >= 1)
            {
                normalizedEnd = request.EndLine.Value > int.MaxValue
                    ? int.MaxValue
                    : (int)request.EndLine.Value;
            }

            // A slice is read only when the range differs from the whole file. StartLine 1 with
            // EndLine 0 yields start 1 and no end, so it falls through to the full read.
            bool useSlice = normalizedStart > 1 || normalizedEnd.HasValue;

            if (useSlice)
            {
                var slice = _fileSystemAccessor.ReadFileSlice(
                    filePath,
                    normalizedStart,
                    normalizedEnd);

                // A non-blank slice Message signals that no content was read; FileExists is
                // checked again rather than assumed.
                if (!string.IsNullOrWhiteSpace(slice.Message))
                {
                    return new FileContentDto
                    {
                        Name = Path.GetFileName(filePath),
                        RelativeFilePath = normalizedPath,
                        Content = null,
                        StartLine = null,
                        EndLine = null,
                        TotalLineCount = slice.TotalLines,
                        IsTruncated = false,
                        FileExists = File.Exists(filePath),
                        Message = slice.Message
                    };
                }

                var content = slice.Content;
                if (request.IncludeLineNumber)
                {
                    // Numbering starts at the slice's reported StartLine, which can differ from
                    // the requested start.
                    content = PrefixLineNumbers(content ?? string.Empty, slice.StartLine);
                }

                return new FileContentDto
                {
                    Name = Path.GetFileName(filePath),
                    RelativeFilePath = normalizedPath,
                    Content = content,
                    StartLine = slice.StartLine,
                    EndLine = slice.EndLine,
                    TotalLineCount = slice.TotalLines,
                    IsTruncated = slice.IsTruncated,
                    FileExists = true,
                    Message = null
                };
            }

            // The full read returns no line count, so the total comes from CountLines and fills
            // both EndLine and TotalLineCount.
            var fullText = _fileSystemAccessor.ReadFile(filePath);
            int lineTotal = CountLines(fullText.Content);

            var normalContent = fullText.Content;
            if (request.IncludeLineNumber)
            {
                normalContent = PrefixLineNumbers(normalContent ?? string.Empty, 1);
            }

            return new FileContentDto
            {
                Name = fullText.Name,
                RelativeFilePath = normalizedPath,
                Content = normalContent,
                StartLine = 1,
                EndLine = lineTotal,
                TotalLineCount = lineTotal,
                IsTruncated = false,
                FileExists = true
            };
        }
        catch (FileNotFoundException)
        {
            // A missing file gets FileExists = false and a localized message that quotes the
            // normalized path.
            return new FileContentDto
            {
                Name = Path.GetFileName(filePath),
                RelativeFilePath = normalizedPath,
                Content = null,
                StartLine = null,
                EndLine = null,
                TotalLineCount = 0,
                IsTruncated = false,
                FileExists = false,
                Message = string.Format(t.T(LocalStringKey.Coding_FileNotFoundVerifyPath), normalizedPath)
            };
        }
        catch (Exception ex)
        {
            // Other failures report FileExists = true and the raw request path, with the text in
            // ErrorMessage instead of Message.
            return new FileContentDto
            {
                Name = Path.GetFileName(filePath),
                RelativeFilePath = request.RelativeFilePath,
                Content = null,
                StartLine = null,
                EndLine = null,
                TotalLineCount = 0,
                IsTruncated = false,
                FileExists = true,
                ErrorMessage = ex.Message
            };
        }
    }
}
