/*
 * Brings the project's local checkout up to the latest main branch before a run and reports the
 * outcome as a response object. The project name gives the folder, and the user name comes from
 * the cloud user service. A git failure returns the engine's message and, where it can be read,
 * the current local branch. If a cloud task matches that branch, the response also carries the
 * task id and possibly a call-to-action kind. Exceptions thrown after the localizer is created
 * become a failed response instead of propagating.
 */
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;
using Contracts.Dto.Tasks;
using Contracts.Domain;
using Contracts.Domain.Enums;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
    public async Task<PrepareLatestMainForLocalRunResponseDto> PrepareLatestMainForRunAsync(ProjectIdDto dto)
    {
        var localizer = await _localizerFactory.CreateAsync();
        try
        {
            var project = await GetProjectByIdAsync(dto.ProjectId);
            // An unknown project id stops here, before any cloud or git call is made.
            if (project == null)
                return new PrepareLatestMainForLocalRunResponseDto { Success = false, Message = localizer.T(LocalStringKey.Common_ProjectNotFound) };

            UserInfoDto userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>("UserManager", "GetUserInfoAsync", new GetUserInfoRequestDto());
            string projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
            var gitResult = await _sourceControlEngine.PrepareLatestMainForRunAsync(projectRoot, userInfo.GiteaUserName, "origin");
            if (!gitResult.Success)
            {
                var failed = new PrepareLatestMainForLocalRunResponseDto { Success = false };
                // A null engine message becomes an empty string, so Message is never null on the
                // failure path.
                failed.Message = gitResult.UserMessage ?? string.Empty;
                try
                {
                    // If reading the branch throws, CurrentBranchName stays unset, and the task
                    // lookup below is skipped.
                    failed.CurrentBranchName = _localGitAccessor.GetCurrentBranch(projectRoot);
                }
                catch
                {
                    /* Non-fatal; dialog may show (unknown) current branch */
                }

                if (!string.IsNullOrWhiteSpace(failed.CurrentBranchName))
                {
                    try
                    {
                        var taskResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetTaskByBranchNameResponseDto>(
                            "TaskManager",
                            "GetTaskByBranchName",
                            new GetTaskByBranchNameRequestDto
                            {
                                ProjectId = dto.ProjectId,
                                BranchName = failed.CurrentBranchName!
                            });
                        if (taskResult?.Task != null)
                        {
                            failed.RelatedTaskId = taskResult.Task.Id.ToString();
                            // Only ToStart and Reopened tasks get StartTask. Any other status
                            // leaves CtaKind null, though RelatedTaskId is still set.
                            failed.CtaKind = taskResult.Task.Status switch
                            {
                                Contracts.Domain.Enums.TaskStatus.ToStart => GitCheckoutBlockedCtaKind.StartTask,
                                Contracts.Domain.Enums.TaskStatus.Reopened => GitCheckoutBlockedCtaKind.StartTask,
                                _ => null
                            };
                        }
                    }
                    catch
                    {
                        /* Non-fatal; dialog still shows local branch */
                    }
                }

                return failed;
            }

            return new PrepareLatestMainForLocalRunResponseDto
            {
                Success = true,
                Message = localizer.T(LocalStringKey.Project_PrepareLatestMainCheckedOut)
            };
        }
        catch (Exception ex)
        {
            // The raw exception text is returned without localization.
            return new PrepareLatestMainForLocalRunResponseDto { Success = false, Message = ex.Message };
        }
    }
}
