/*
 * Streams the progress of deploying one project environment, yielding the same mutable progress
 * object again after each change. It first asks the cloud ProjectManager to start the deployment,
 * which returns a branch name and run id. Electron desktop projects then check out that branch
 * locally, run npm install when needed and build an installer. Other projects poll the cloud for
 * the run's status until it finishes or ten minutes pass. Each stage appends one step to the
 * shared Steps list and records completion or an error, and failures end the stream through
 * FailEnvironmentDeployment. Because every yield hands back the same instance, callers should read
 * it before asking for the next item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Dto.LocalGit;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
    /// <summary>
    /// Two snapshots are always yielded around the start call: one showing the pending step and one
    /// showing its outcome. Later stages add their own step to the same list.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeployEnvironmentLocalAsync(DeployEnvironmentLocalRequestDto request)
    {
        var localizer = await _localizerFactory.CreateAsync();
        EnvironmentOperationProgressDto progress = new()
        {
            Steps = new List<EnvironmentOperationStepDto>()
        };

        var project = await GetProjectByIdAsync(request.ProjectId);
        string? branchName = null;
        string? runId = null;
        progress.EnvironmentName = request.EnvironmentName;

        // A project with no Flavor counts as non-desktop, so it takes the cloud polling path.
        var isDesktopElectron = project.Flavor?.IsDesktopElectron ?? false;
        var currentStep = new EnvironmentOperationStepDto
        {
            StepName = localizer.T(LocalStringKey.Project_StepStartingDeployment),
            IsCompleted = false
        };
        progress.Steps.Add(currentStep);
        // This first yield happens before any network call, so the caller can show the starting
        // step at once.
        yield return progress;

        // C# forbids yield return inside a try that has a catch, so errors are stored on the step
        // here and reported by the yields placed after the try.
        try
        {
            var start = await _cloudServiceAccessor.InvokeCloudMethodAsync<StartDeployEnvironmentResponseDto>(
                "ProjectManager",
                "StartDeployEnvironmentAsync",
                new DeployEnvironmentServerRequestDto
                {
                    ProjectId = request.ProjectId,
                    EnvironmentName = request.EnvironmentName,
                    TaskId = request.TaskId
                });
            // A null response and a response with Success false are both failures, and the
            // server's Message is preferred over the localized fallback.
            if (start is null || !start.Success)
            {
                currentStep.ErrorMessage = start?.Message ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment);
            }
            else
            {
                currentStep.IsCompleted = true;
                branchName = start.BranchName;
                runId = start.RunId;
            }
        }
        catch (Exception ex)
        {
            currentStep.ErrorMessage = ex.Message;
        }

        yield return progress;

        // Any error on the start step closes the whole progress as failed, and no build or polling
        // step is added.
        if (HasStepError(currentStep))
        {
            yield return FailEnvironmentDeployment(progress, currentStep.ErrorMessage ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment));
            yield break;
        }

        currentStep = null;

        if (isDesktopElectron)
        {
            currentStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepBuildingDesktopArtifact),
                IsCompleted = false
            };
            progress.Steps.Add(currentStep);
            yield return progress;

            try
            {
                // The desktop build needs only the branch name; it does not use the run id.
                if (string.IsNullOrWhiteSpace(branchName))
                {
                    throw new Exception(localizer.T(LocalStringKey.Project_FailedToStartDeployment));
                }

                // The build stops early unless the project has an environment with this name,
                // compared case-insensitively.
                var environment = project.Environments.FirstOrDefault(e => string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
                if (environment is null)
                {
                    throw new Exception(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFound), request.EnvironmentName));
                }

                var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>(
                    "UserManager",
                    "GetUserInfoAsync",
                    new GetUserInfoRequestDto());
                var repositoryRoot = ProjectPathHelper.GetProjectRoot(project.Name);

                // If there is no current user, reading Value throws inside the try, and that error
                // becomes the step's message.
                var currentToken = await _sourceControlEngine.GetUserGitPassword(_userContextService.UserId!.Value);
                // The last argument is built from the environment name, so environment Staging
                // gives deploy-env-Staging.
                var openResult = _localGitAccessor.OpenBranchResult(
                    repositoryRoot,
                    branchName,
                    userInfo.GiteaUserName,
                    currentToken!,
                    $"deploy-env-{request.EnvironmentName}");
                if (!openResult.Success)
                {
                    throw new Exception(openResult.UserMessage);
                }

                var reactAppPath = Path.Combine(repositoryRoot, "react-app");
                // npm install runs only when NeedsInstall reports it is needed, and its stderr
                // becomes the error message if it fails.
                if (NodeProcessAccessor.NeedsInstall(reactAppPath, out _, localizer))
                {
                    var installResult = await NodeProcessAccessor.RunNpmInstallAsync(reactAppPath, CancellationToken.None);
                    if (!installResult.ok)
                    {
                        throw new Exception(installResult.stderr);
                    }
                }

                // Each environment builds into its own folder under release, named by ToSafeName
                // from the environment name.
                var installerOutputDir = NameNormalizer.ToSafeName(request.EnvironmentName);
                var outputArg = $"--config.directories.output=release/{installerOutputDir}";
                // Windows uses dist:portable and macOS uses dist:mac. Any other OS throws inside
                // the try, so it shows up as a step error rather than escaping the iterator.
                var npmScript = OperatingSystem.IsWindows()
                    ? "dist:portable"
                    : OperatingSystem.IsMacOS()
                        ? "dist:mac"
                        : throw new Exception("Desktop artifact builds are only supported on Windows and macOS.");
                // The double dash makes npm pass the output option to the script. On Windows the
                // arguments become run dist:portable -- --config.directories.output=release/
                // followed by the safe name.
                var buildResult = await NodeProcessAccessor.RunNpmCommandAsync(
                    reactAppPath,
                    $"run {npmScript} -- {outputArg}", CancellationToken.None, null, localizer);
                if (!buildResult.ok)
                {
                    // Only the non-blank parts of stdout and stderr are kept, joined by a newline,
                    // so a failure that wrote nothing to one stream does not add an empty line.
                    throw new Exception(string.Join("\n", new[] { buildResult.stdout, buildResult.stderr }.Where(s => !string.IsNullOrWhiteSpace(s))));
                }

                currentStep.IsCompleted = true;
            }
            catch (Exception ex)
            {
                currentStep.ErrorMessage = ex.Message;
            }

            yield return progress;

            if (HasStepError(currentStep))
            {
                yield return FailEnvironmentDeployment(progress, currentStep.ErrorMessage ?? localizer.T(LocalStringKey.Project_FailedToBuildDesktopArtifact));
                yield break;
            }

            currentStep = null;
        }

        if (!isDesktopElectron)
        {
            currentStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepDeployingEnvironment),
                IsCompleted = false
            };
            progress.Steps.Add(currentStep);
            yield return progress;

            // Cloud polling needs both the branch name and the run id that the start call
            // returned.
            if (string.IsNullOrWhiteSpace(branchName) || string.IsNullOrWhiteSpace(runId))
            {
                currentStep.ErrorMessage = localizer.T(LocalStringKey.Project_FailedToStartDeployment);
                yield return progress;
                yield return FailEnvironmentDeployment(progress, currentStep.ErrorMessage);
                yield break;
            }

            // A 5 second wait inside a 10 minute window allows at most about 120 status checks,
            // and fewer when calls are slow.
            var pollInterval = TimeSpan.FromSeconds(5);
            var timeout = TimeSpan.FromMinutes(10);
            var started = DateTime.UtcNow;

            // The deadline is checked only before each poll, so a call that starts just before the
            // limit can still finish and be acted on.
            while (DateTime.UtcNow - started <= timeout)
            {
                GetDeploymentStatusResponseDto? status = null;
                string? statusErrorMessage = null;
                try
                {
                    status = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetDeploymentStatusResponseDto>(
                        "ProjectManager",
                        "GetDeploymentStatusAsync",
                        new GetDeploymentStatusRequestDto
                        {
                            ProjectId = request.ProjectId,
                            EnvironmentName = request.EnvironmentName,
                            BranchName = branchName,
                            RunId = runId
                        });
                }
                catch (Exception ex)
                {
                    // The wait sits in the catch because the yield that reports the error must
                    // stay outside the try. A failed call therefore waits once and is retried, so
                    // transient errors do not end the deployment before the timeout.
                    statusErrorMessage = ex.Message;
                    await Task.Delay(pollInterval);
                }

                if (!string.IsNullOrWhiteSpace(statusErrorMessage))
                {
                    currentStep.ErrorMessage = statusErrorMessage;
                    yield return progress;
                    continue;
                }

                if (status is null)
                {
                    currentStep.ErrorMessage = localizer.T(LocalStringKey.Project_DeploymentStatusUnknown);
                    yield return progress;
                    await Task.Delay(pollInterval);
                    continue;
                }

                if (!status.Completed)
                {
                    // Clears an error left by an earlier failed or empty poll once the run reports
                    // that it is still in progress.
                    currentStep.ErrorMessage = null;
                    yield return progress;
                    await Task.Delay(pollInterval);
                    continue;
                }

                // Success is yielded before the custom-domain follow-up, so the caller sees the
                // deployment as done even if that extra work is slow or fails.
                if (status.Success)
                {
                    currentStep.IsCompleted = true;
                    currentStep.ErrorMessage = null;
                    yield return progress;

                    try
                    {
                        // The project is fetched again so that the domain and DNS state reflect
                        // the finished deployment. Auth is configured only when DNS is verified
                        // and a primary custom domain is set.
                        var refreshedProject = await GetProjectByIdAsync(request.ProjectId);
                        var deployedEnvironment = refreshedProject.Environments
                            .FirstOrDefault(e => string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
                        if (deployedEnvironment is not null
                            && deployedEnvironment.PrimaryCustomDomainDnsVerified
                            && !string.IsNullOrWhiteSpace(deployedEnvironment.PrimaryCustomDomain))
                        {
                            await ConfigureSupabaseAuthForEnvironmentCustomDomainAsync(new ConfigureSupabaseAuthForCustomDomainRequestDto
                            {
                                ProjectId = request.ProjectId,
                                EnvironmentName = request.EnvironmentName,
                                CustomDomain = deployedEnvironment.PrimaryCustomDomain
                            });
                        }
                    }
                    catch
                    {
                        // Keep deployment successful even if auth redirect URL backfill fails.
                    }

                    yield return progress;
                    yield break;
                }

                // The run finished without success, so its message, or the localized fallback,
                // fails the whole progress.
                currentStep.ErrorMessage = status.Message ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment);
                yield return progress;
                yield return FailEnvironmentDeployment(progress, currentStep.ErrorMessage);
                yield break;
            }

            // This is reached only after the loop runs out of time, because every other path
            // inside the loop either continues or ends the stream.
            currentStep.ErrorMessage = localizer.T(LocalStringKey.Project_DeploymentTimedOut);
            yield return progress;
            yield return FailEnvironmentDeployment(progress, currentStep.ErrorMessage);
            yield break;
        }
        else
        {
            // After a successful desktop build, the progress is yielded once more before the
            // stream ends.
            yield return progress;
        }
    }

    /// <summary>
    /// Ends the shared deployment progress as failed with the message and returns it.
    /// </summary>
    private static EnvironmentOperationProgressDto FailEnvironmentDeployment(EnvironmentOperationProgressDto progress, string message)
    {
        // The same instance the caller has been receiving is updated and returned, so the final
        // yield marks that shared object as finished and failed.
        progress.Completed = true;
        progress.Success = false;
        progress.ErrorMessage = message;
        return progress;
    }
}
