/*
 * Runs the local-mode environment create and delete workflows as async streams of progress
 * records. At each step the stream either yields one "error" record with a failed Result and
 * stops, or moves on; a successful run ends with a "done"/"completed" record whose IsSuccess is
 * true. CreateEnvironment loads provisioning info and the project, builds the new environment
 * record and forwards SetUpEnvironment's progress. It then cleans the distribution path,
 * optionally reads a version, saves the environment and copies the path into each publish folder
 * under rootEnvFolder/DISTR. DeleteEnvironment finds the saved environment by name, derives its
 * distribution path the same way, and clears and optionally removes that folder under
 * rootEnvFolder/DISTR.
 */
using App.ServiceInvoker.Interfaces;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Managers
{
    /// <summary>
    /// Менеджер проектов для локального режима
    /// </summary>
    public partial class LocalProjectManager : IManagerService
    {
        /// <summary>
        /// Создает окружение в локальном режиме
        /// </summary>
        /// <param name="request">Запрос на создание окружения</param>
        /// <returns>Пошаговый поток результата создания окружения</returns>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironment(CreateEnvironmentRequestDto request)
        {
            // The localizer is created before any step because every error and progress message,
            // including those of the very first step, is translated through it.
            var localizer = await App.Local.Utilities.I18n.ResourceManager.CreateLocalizerAsync();
            // C# forbids yield return inside a catch block, so each catch only stores its error
            // record here and the following if yields it and ends the stream. Once set it stays
            // non-null, which is why every such check ends the method.
            EnvironmentOperationProgressDto? failure = null;

            // The null-forgiving initial value only silences the nullable warning; if the
            // assignment fails, the stream ends before the value is used.
            ProjectProvisioningInfoDto info = null!;
            try
            {
                info = await _projectService.GetProvisioningInfo(request.ProjectId);
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.projectMetadataLoad")}: {ex.Message}"
                    },
                    Result = new OperationResultDto
                    {
                        IsSuccess = false,
                        ErrorMessage = ex.Message
                    }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            var allowAnyBranch = info.AllowAnyBranchForEnvironment;

            // When AllowAnyBranchForEnvironment is false, only a build reference whose
            // ReferenceType is "branch", in any letter case, passes. A reference of type "tag",
            // for example, gets the onlyMainBranchAllowed error and nothing else runs.
            if (!allowAnyBranch && !request.BuildReferenceInfo.ReferenceType.Equals("branch", StringComparison.OrdinalIgnoreCase))
            {
                yield return new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = localizer.T("local.error.onlyMainBranchAllowed")
                    },
                    Result = new OperationResultDto
                    {
                        IsSuccess = false,
                        ErrorMessage = localizer.T("local.error.onlyMainBranchAllowed")
                    }
                };
                yield break;
            }

            // env here is the project type from provisioning info, not an environment record. It
            // supplies NamePublicFolder, the settings passed to cleaning, the version settings and
            // FolderForPublish used below.
            var env = info.ProjectType;

            ProjectFullDto project = null!;
            try
            {
                project = await _projectService.GetProject(request.ProjectId);
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.projectLoad")}: {ex.Message}"
                    },
                    Result = new OperationResultDto
                    {
                        IsSuccess = false,
                        ErrorMessage = ex.Message
                    }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            ProjectEnvironmentDto newEnv = null!;
            try
            {
                // With no current user, the environment gets an empty CreatedBy and an empty
                // AssignedUsers list; otherwise that user is both the creator and the single
                // assigned user.
                var auth = App.ServiceInvoker.Context.Context.CurrentUser;
                var users = auth is not null ? new List<string> { auth } : new List<string>();
                // The request's build reference object is stored directly as RepositoryReference,
                // and DeleteEnvironment later reads BranchName from it on the saved environment.
                newEnv = new ProjectEnvironmentDto
                {
                    EnvironmentName = request.EnvironmentName,
                    Description = request.Description,
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = auth ?? string.Empty,
                    AssignedUsers = users,
                    RepositoryReference = request.BuildReferenceInfo
                };
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.buildReferenceCreate")}: {ex.Message}"
                    },
                    Result = new OperationResultDto
                    {
                        IsSuccess = false,
                        ErrorMessage = ex.Message
                    }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            // SetUpEnvironment's records are forwarded as they arrive. The first one with State
            // "error" is still yielded, then the stream stops, so nothing is cleaned, saved or
            // published. Any other state, including a completed one from the setup, does not end
            // this method.
            await foreach (var op in SetUpEnvironment(request, project, newEnv, localizer, env, info))
            {
                yield return op;
                if (op.Step.State == "error")
                    yield break;
            }

            List<string> pathsToClean = null!;
            try
            {
                // A blank branch name falls back to the environment name: BranchName "" with
                // EnvironmentName "test" gives CreateFinalDistPath(ProjectName, "test").
                // DeleteEnvironment applies the same fallback to the saved reference.
                var branchDistName = string.IsNullOrWhiteSpace(request.BuildReferenceInfo.BranchName)
                    ? newEnv.EnvironmentName
                    : request.BuildReferenceInfo.BranchName;
                var distributionSubdir = CreateFinalDistPath(project.ProjectName, branchDistName);
                // Either branch yields a list of exactly one path: the distribution subfolder
                // joined with NamePublicFolder when that is set, or the subfolder itself.
                pathsToClean = !string.IsNullOrEmpty(env.NamePublicFolder)
                    ? new List<string> { Path.Combine(distributionSubdir, env.NamePublicFolder) }
                    : new List<string> { distributionSubdir };
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.statisticsFolderPrepare")}: {ex.Message}"
                    },
                    Result = new OperationResultDto
                    {
                        IsSuccess = false,
                        ErrorMessage = ex.Message
                    }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            // Each path is cleaned before its version is read and before it is copied; the first
            // failing path yields a statisticsFolderClean error and stops the stream.
            foreach (var basePath in pathsToClean)
            {
                try
                {
                    ClearIgnoredFiles(basePath, env);
                }
                catch (Exception ex)
                {
                    failure = new EnvironmentOperationProgressDto
                    {
                        Step = new EnvironmentOperationStepDto
                        {
                            Step = "preparing",
                            State = "error",
                            Message = $"{localizer.T("local.error.statisticsFolderClean")}: {ex.Message}"
                        },
                        Result = new OperationResultDto
                        {
                            IsSuccess = false,
                            ErrorMessage = ex.Message
                        }
                    };
                }
                if (failure != null)
                {
                    yield return failure;
                    yield break;
                }
            }

            // Starts empty and gains entries only when a version is found.
            Dictionary<string, string> statsKv = [];
            // Version handling runs only when the project type defines RegexToGetAppVersion. With
            // no regex, the environment is saved without build statistics even if UpVersionPart is
            // set.
            if(!string.IsNullOrEmpty(env.RegexToGetAppVersion))
            {
                try
                {
                    // A found version is stored under ProjectFilesConst.VersionTag. If
                    // UpVersionPart is set and ApplyVersionBump returns a non-empty string, that
                    // string is also stored under "nextVersion". No version with UpVersionPart set
                    // is an error, while no version without UpVersionPart is accepted silently.
                    var version = ExtractVersionFromFiles(pathsToClean, env);
                    if (!string.IsNullOrEmpty(version))
                    {
                        statsKv[Contracts.Dto.Projects.ProjectFilesConst.VersionTag] = version;
                        if (env.UpVersionPart.HasValue)
                        {
                            var next = ApplyVersionBump(version, env.UpVersionPart.Value);
                            if (!string.IsNullOrEmpty(next))
                                statsKv["nextVersion"] = next;
                        }
                    }
                    else if (env.UpVersionPart.HasValue)
                    {
                        // This error carries no exception text: the message and ErrorMessage both
                        // name the environment whose version could not be found.
                        failure = new EnvironmentOperationProgressDto
                        {
                            Step = new EnvironmentOperationStepDto
                            {
                                Step = "preparing",
                                State = "error",
                                Message = $"{localizer.T("local.error.versionParse")}: {newEnv.EnvironmentName}"
                            },
                            Result = new OperationResultDto
                            {
                                IsSuccess = false,
                                ErrorMessage = $"{localizer.T("local.error.versionParse")}: {newEnv.EnvironmentName}"
                            }
                        };
                    }
                }
                catch (Exception ex)
                {
                    failure = new EnvironmentOperationProgressDto
                    {
                        Step = new EnvironmentOperationStepDto
                        {
                            Step = "preparing",
                            State = "error",
                            Message = $"{localizer.T("local.error.versionParse")} ({newEnv.EnvironmentName}): {ex.Message}"
                        },
                        Result = new OperationResultDto
                        {
                            IsSuccess = false,
                            ErrorMessage = ex.Message
                        }
                    };
                }
                if (failure != null)
                {
                    yield return failure;
                    yield break;
                }
            }

            // An empty dictionary is stored as null, so an environment without a parsed version
            // carries no BuildStatistic at all rather than an empty one.
            newEnv.BuildStatistic = statsKv.Count > 0 ? statsKv : null;

            try
            {
                // The environment is saved under the project's CodeProject after cleaning and
                // version reading succeed but before publishing, so a copy failure below leaves
                // the saved environment in place.
                await _projectService.UpsertEnvironment(project.CodeProject, newEnv);
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.environmentSave")}: {ex.Message}"
                    },
                    Result = new OperationResultDto
                    {
                        IsSuccess = false,
                        ErrorMessage = ex.Message
                    }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            // All "running" publish messages are yielded up front, one per pair of source path and
            // publish folder, before any copying starts. With one path and two publish folders,
            // that is two messages followed by two copies.
            foreach (var src in pathsToClean)
            {
                foreach (var destFolderName in env.FolderForPublish)
                {
                    yield return new EnvironmentOperationProgressDto
                    {
                        Step = new EnvironmentOperationStepDto
                        {
                            Step = "publish",
                            State = "running",
                            Message = $"{localizer.T("local.progress.publishFrom")}: {src} -> {destFolderName}"
                        }
                    };
                }
            }
            // Copies go into rootEnvFolder/DISTR/<publish folder name>. The first failed copy
            // yields a "publish" error and skips all remaining pairs, while copies already made
            // stay on disk.
            foreach (var src in pathsToClean)
            {
                foreach (var destFolderName in env.FolderForPublish)
                {
                    try
                    {
                        var destBase = Path.Combine(rootEnvFolder, "DISTR", destFolderName);
                        CopyDirectory(src, destBase);
                    }
                    catch (Exception ex)
                    {
                        failure = new EnvironmentOperationProgressDto
                        {
                            Step = new EnvironmentOperationStepDto
                            {
                                Step = "publish",
                                State = "error",
                                Message = $"{localizer.T("local.error.publish")}: {ex.Message}"
                            },
                            Result = new OperationResultDto
                            {
                                IsSuccess = false,
                                ErrorMessage = ex.Message
                            }
                        };
                    }
                    if (failure != null)
                    {
                        yield return failure;
                        yield break;
                    }
                }
            }

            // Reached only when every step succeeded; this is the only record in the stream with
            // IsSuccess true.
            yield return new EnvironmentOperationProgressDto
            {
                Step = new EnvironmentOperationStepDto
                {
                    Step = "done",
                    State = "completed",
                    Message = localizer.T("local.completed.environment")
                },
                Result = new OperationResultDto
                {
                    IsSuccess = true
                }
            };
        }

        /// <summary>
        /// Удаляет окружение в локальном режиме
        /// </summary>
        /// <param name="request">Запрос на удаление окружения</param>
        /// <returns>Пошаговый поток результата удаления окружения</returns>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteEnvironment(DeleteEnvironmentRequestDto request)
        {
            // Uses the same localizer-first, stored-failure pattern as creation, since a catch
            // block cannot yield.
            var localizer = await App.Local.Utilities.I18n.ResourceManager.CreateLocalizerAsync();
            EnvironmentOperationProgressDto? failure = null;

            ProjectFullDto project = null!;
            try
            {
                project = await _projectService.GetProject(request.ProjectId);
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.projectLoad")}: {ex.Message}"
                    },
                    Result = new OperationResultDto { IsSuccess = false, ErrorMessage = ex.Message }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            ProjectEnvironmentDto? env = null;
            try
            {
                // The name match is exact and case-sensitive, and the first matching environment
                // wins. A null ProjectEnvironments or PropsEnvironment throws and is reported as a
                // projectEnvironmentLoad error, whereas no match is handled below as
                // environmentNotFound.
                env = project.ProjectEnvironments.PropsEnvironment.FirstOrDefault(x => x.EnvironmentName == request.EnvironmentName);
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.projectEnvironmentLoad")}: {ex.Message}"
                    },
                    Result = new OperationResultDto { IsSuccess = false, ErrorMessage = ex.Message }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            if (env == null)
            {
                yield return new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.environmentNotFound")}: {request.EnvironmentName}"
                    },
                    Result = new OperationResultDto { IsSuccess = false, ErrorMessage = $"{localizer.T("local.error.environmentNotFound")}: {request.EnvironmentName}" }
                };
                yield break;
            }

            List<string> folders = null!;
            try
            {
                // Uses the same branch-name fallback and NamePublicFolder rule as
                // CreateEnvironment, so the list again holds one path. Here, though,
                // NamePublicFolder comes from the saved environment record rather than from the
                // project type.
                var branchDistName = string.IsNullOrWhiteSpace(env.RepositoryReference.BranchName)
                    ? env.EnvironmentName
                    : env.RepositoryReference.BranchName;
                var distributionSubdir = CreateFinalDistPath(project.ProjectName, branchDistName);
                folders = !string.IsNullOrEmpty(env.NamePublicFolder)
                    ? new List<string> { Path.Combine(distributionSubdir, env.NamePublicFolder) }
                    : new List<string> { distributionSubdir };
            }
            catch (Exception ex)
            {
                failure = new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "preparing",
                        State = "error",
                        Message = $"{localizer.T("local.error.publishPathBuild")}: {ex.Message}"
                    },
                    Result = new OperationResultDto { IsSuccess = false, ErrorMessage = ex.Message }
                };
            }
            if (failure != null)
            {
                yield return failure;
                yield break;
            }

            foreach (var folderName in folders)
            {
                // The derived distribution path is appended under rootEnvFolder/DISTR to locate
                // the folder to clear, and a "running" record announcing it is yielded before
                // clearing starts.
                var destBase = Path.Combine(rootEnvFolder, "DISTR", folderName);

                yield return new EnvironmentOperationProgressDto
                {
                    Step = new EnvironmentOperationStepDto
                    {
                        Step = "cleanup_destination",
                        State = "running",
                        Message = $"{localizer.T("local.progress.clearDestinationItems")}: {destBase}"
                    }
                };

                // Progress from the clearing helper is forwarded one record at a time. The first
                // "error" record is passed on before the stream ends, and later folders are left
                // untouched.
                var deleteOp = ClearDeleteIgnoredFilesWithProgress(destBase, env);
                await foreach (var op in deleteOp)
                {
                    yield return op;
                    if (op.Step.State == "error")
                        yield break;
                }

                // The existence check runs after clearing, so a folder that is already gone, or
                // that clearing removed, skips directory deletion. The folder is deleted only when
                // it still exists and the environment's IsDeleteToDirectory flag is true.
                var dirPath = Directory.Exists(destBase) ? destBase : null;
                if (dirPath != null && env.IsDeleteToDirectory)
                {
                    yield return new EnvironmentOperationProgressDto
                    {
                        Step = new EnvironmentOperationStepDto
                        {
                            Step = "delete_directory",
                            State = "running",
                            Message = $"{localizer.T("local.progress.deleteDestinationDirectory")}: {dirPath}"
                        }
                    };

                    // Uses the same forwarding rule: an "error" record from directory deletion is
                    // yielded and ends the stream before the final record.
                    var dirDeleteOp = ClearDeleteDirectoryWithProgress(dirPath);
                    await foreach (var op in dirDeleteOp)
                    {
                        yield return op;
                        if (op.Step.State == "error")
                            yield break;
                    }
                }
            }

            // Reuses the completion key from creation, and is yielded only if no folder step
            // produced an error.
            yield return new EnvironmentOperationProgressDto
            {
                Step = new EnvironmentOperationStepDto
                {
                    Step = "done",
                    State = "completed",
                    Message = localizer.T("local.completed.environment")
                },
                Result = new OperationResultDto { IsSuccess = true }
            };
        }
    }
}
