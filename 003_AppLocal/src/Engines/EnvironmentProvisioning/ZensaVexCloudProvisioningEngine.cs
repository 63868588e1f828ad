/*
 * Checks, provisions and tears down a project's cloud environment by calling named remote manager
 * methods through the cloud accessor. PreflightAsync rejects an empty project id, then fetches
 * provisioning info, the full project and the workspace payment status in that order, stopping at
 * the first failure and returning its message. ProvisionAsync and DeprovisionAsync each run one
 * remote step and stream progress snapshots: one with the step pending, one after the call, and a
 * final one with Completed set and Success true or false. Each snapshot copies the step objects,
 * so consumers never see later changes to the working step. FinalizeAsync yields nothing.
 */
using App.Local.Accessors;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities.I18n;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning
{
    /// <summary>
    /// The provisioning engine for ZensaVexCloud.
    /// </summary>
    public sealed class ZensaVexCloudProvisioningEngine : IEnvironmentProvisioningEngine
    {
        // ---- constructor ---- //

        private readonly CloudServiceAccessor _cloudServiceAccessor;
        /// <summary>
        /// Every method except FinalizeAsync calls this at its start to get the translator t, which
        /// turns LocalStringKey values into step names and messages.
        /// </summary>
        private readonly LocalizerFactory _localizerFactory;

        /// <summary>
        /// Both dependencies are stored without null checks, so a missing one only shows up at the
        /// first call that uses it.
        /// </summary>
        public ZensaVexCloudProvisioningEngine(
            LocalizerFactory localizerFactory,
            CloudServiceAccessor cloudServiceAccessor)
        {
            _localizerFactory = localizerFactory;
            _cloudServiceAccessor = cloudServiceAccessor;
        }

        // ---- public methods ---- //

        /// <see cref="IEnvironmentProvisioningEngine.PreflightAsync(CreateEnvironmentRequestDto, CancellationToken)"/>
        public async Task<EnvironmentPreflightResultDto> PreflightAsync(
            CreateEnvironmentRequestDto request,
            CancellationToken cancellationToken = default)
        {
            // The translator is built before any check, so even the empty-id failure gets a
            // localized message.
            var t = await _localizerFactory.CreateAsync();
            // The result starts as a failure with an empty message and both reauth flags false.
            // Every early return sends it back with only Message changed, and this method never
            // sets either flag.
            var result = new EnvironmentPreflightResultDto
            {
                Success = false,
                Message = string.Empty,
                AzureReauthRequired = false,
                SupabaseTokenExpired = false
            };
            // This check comes before any remote call, so an empty id causes no network traffic.
            if (request.ProjectId == Guid.Empty)
            {
                result.Message = t.T(LocalStringKey.Common_ProjectIdRequired);
                return result;
            }

            // provisioning info
            var provInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
                "ProjectManager",
                "GetProjectProvisioningInfoAsync",
                new ProjectIdDto { ProjectId = request.ProjectId },
                skipSupabasePreflight: false, // Do not skip validation here
                skipAzurePreflight: false
            );
            // A null reply counts as not found. The three lookups run one after another, and each
            // runs only if the one before it succeeded.
            if (provInfo == null)
            {
                result.Message = t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
                return result;
            }

            // project
            var projectDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
                "ProjectManager",
                "GetProjectFull",
                new ProjectIdDto { ProjectId = request.ProjectId },
                skipSupabasePreflight: false,
                skipAzurePreflight: false
            );
            if (projectDto == null)
            {
                result.Message = t.T(LocalStringKey.Common_ProjectNotFound);
                return result;
            }

            // The payment lookup has three separate failure exits below: no reply, a failed
            // lookup, and no valid payment method.
            var paymentStatus = await _cloudServiceAccessor.InvokeCloudMethodAsync<WorkspacePaymentMethodStatusResponseDto>(
                "WorkspaceManager",
                "GetWorkspacePaymentMethodStatusForProjectAsync",
                new ProjectIdDto { ProjectId = request.ProjectId },
                skipSupabasePreflight: false,
                skipAzurePreflight: false);
            if (paymentStatus == null)
            {
                // Unlike the other failures, this message is a fixed English string and is not
                // localized.
                result.Message = "Failed to determine workspace billing status.";
                return result;
            }
            if (!paymentStatus.Success)
            {
                // Success false means the lookup itself failed, and the server's message is passed
                // through unchanged.
                result.Message = paymentStatus.Message;
                return result;
            }
            if (!paymentStatus.HasValidPaymentMethod)
            {
                // The lookup worked but found no valid payment method. The server's message is
                // passed through here too, so the message alone cannot tell this case from the one
                // above.
                result.Message = paymentStatus.Message;
                return result;
            }

            // Success
            result.Success = true;
            // ProvisioningInfo and Project are only filled in on success, so callers should read
            // them only when Success is true.
            result.ProvisioningInfo = provInfo;
            result.Project = projectDto;
            return result;
        }

        /// <see cref="IEnvironmentProvisioningEngine.ProvisionAsync(EnvironmentProvisioningContext, CancellationToken)"/>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionAsync(
            EnvironmentProvisioningContext context,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var t = await _localizerFactory.CreateAsync();
            // progress is the working state. Only its Steps list changes later, through the
            // mutated provisionStep. Completed, Success and ErrorMessage are never set on it, so
            // the first two snapshots keep their default values.
            var progress = new EnvironmentOperationProgressDto
            {
                Steps = [],
                EnvironmentName = context.Request.EnvironmentName
            };

            var provisionStep = new EnvironmentOperationStepDto
            {
                StepName = t.T(LocalStringKey.Project_StepProvisioningZensaVexCloudEnvironment),
                IsCompleted = false
            };
            // The step object stays shared with progress.Steps, so setting ErrorMessage or
            // IsCompleted on provisionStep later updates the list.
            progress.Steps.Add(provisionStep);

            // First snapshot, with the step still pending. Steps are copied one by one, so the
            // later changes to provisionStep do not change what the consumer already holds.
            yield return new EnvironmentOperationProgressDto
            {
                EnvironmentName = progress.EnvironmentName,
                SupabaseTokenExpired = progress.SupabaseTokenExpired,
                AzureReauthRequired = progress.AzureReauthRequired,
                Completed = progress.Completed,
                Success = progress.Success,
                ErrorMessage = progress.ErrorMessage,
                Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                        {
                            StepName = s.StepName,
                            IsCompleted = s.IsCompleted,
                            ErrorMessage = s.ErrorMessage
                        })]
            };

            // This stays null if the call throws or returns nothing. Both cases are handled below.
            ProvisionZensaVexCloudEnvironmentResponseDto? response = null;
            try
            {
                // The Azure preflight still runs here; only the Supabase one is skipped.
                response = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProvisionZensaVexCloudEnvironmentResponseDto>(
                    "ZensaVexCloudManager",
                    "ProvisionZensaVexCloudEnvironmentAsync",
                    new ProvisionZensaVexCloudEnvironmentRequestDto()
                    {
                        ProjectId = context.Request.ProjectId,
                        EnvironmentName = context.Request.EnvironmentName
                    },
                    skipSupabasePreflight: true, // Preflight would Subscribe first → UnauthorizedAccessException for missing ownership row
                    skipAzurePreflight: false
                );
            }
            catch (Exception ex)
            {
                // The exception is caught and not rethrown. A failed call therefore reaches the
                // consumer as a failed step in the stream, not as an exception.
                provisionStep.ErrorMessage = ex.Message;
            }

            if (response == null)
            {
                // This keeps the exception message if one was caught. The generic text is used
                // only when the call returned null without throwing.
                if (provisionStep.ErrorMessage == null)
                    provisionStep.ErrorMessage = "Provisioning failed.";
            }
            else if (response.Success == false)
            {
                // The server's message can be null here. In that case the fallback in the failure
                // snapshot below provides the text.
                provisionStep.ErrorMessage = response.Message;
            }
            else
            {
                provisionStep.IsCompleted = true;
            }

            // Second snapshot, showing the step's outcome. Completed is still taken from progress,
            // so this is not yet the final snapshot.
            yield return new EnvironmentOperationProgressDto
            {
                EnvironmentName = progress.EnvironmentName,
                SupabaseTokenExpired = progress.SupabaseTokenExpired,
                AzureReauthRequired = progress.AzureReauthRequired,
                Completed = progress.Completed,
                Success = progress.Success,
                ErrorMessage = progress.ErrorMessage,
                Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                        {
                            StepName = s.StepName,
                            IsCompleted = s.IsCompleted,
                            ErrorMessage = s.ErrorMessage
                        })]
            };

            // Failure path. Example: the server returns Success false with a null Message. The
            // step stays incomplete, its ErrorMessage is null, and the final ErrorMessage becomes
            // "Provisioning failed.".
            if (!provisionStep.IsCompleted)
            {
                yield return new EnvironmentOperationProgressDto
                {
                    EnvironmentName = progress.EnvironmentName,
                    SupabaseTokenExpired = progress.SupabaseTokenExpired,
                    AzureReauthRequired = progress.AzureReauthRequired,
                    Completed = true,
                    Success = false,
                    ErrorMessage = provisionStep.ErrorMessage ?? "Provisioning failed.",
                    Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                            {
                                StepName = s.StepName,
                                IsCompleted = s.IsCompleted,
                                ErrorMessage = s.ErrorMessage
                            })]
                };
                // Ends the stream so that the success snapshot never follows a failure. Either
                // path yields exactly three snapshots.
                yield break;
            }

            // Final success snapshot. Its ErrorMessage is cleared, and the step is marked as
            // completed.
            yield return new EnvironmentOperationProgressDto
            {
                EnvironmentName = progress.EnvironmentName,
                SupabaseTokenExpired = progress.SupabaseTokenExpired,
                AzureReauthRequired = progress.AzureReauthRequired,
                Completed = true,
                Success = true,
                ErrorMessage = null,
                Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                        {
                            StepName = s.StepName,
                            IsCompleted = s.IsCompleted,
                            ErrorMessage = s.ErrorMessage
                        })]
            };
        }

        /// <see cref="IEnvironmentProvisioningEngine.FinalizeAsync(EnvironmentProvisioningContext, CancellationToken)"/>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> FinalizeAsync(
            EnvironmentProvisioningContext context,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // NOTE: We will perform all DB destructions in DeprovisionAsync over cloud SDK.
            await Task.CompletedTask;
            // Consumers enumerating this get an empty sequence. The awaited completed task only
            // keeps the method async and does no work.
            yield break;
        }

        /// <see cref="IEnvironmentProvisioningEngine.DeprovisionAsync(EnvironmentProvisioningContext, CancellationToken)"/>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeprovisionAsync(
            EnvironmentProvisioningContext context,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Same structure as ProvisionAsync, with a single destroy step and its own fallback
            // text.
            var t = await _localizerFactory.CreateAsync();
            var progress = new EnvironmentOperationProgressDto
            {
                Steps = [],
                EnvironmentName = context.Request.EnvironmentName
            };

            var destroyStep = new EnvironmentOperationStepDto
            {
                StepName = t.T(LocalStringKey.Project_StepDestroyingZensaVexCloudResources),
                IsCompleted = false
            };
            // destroyStep is shared with progress.Steps, so changes made to it after the call show
            // up in later snapshots.
            progress.Steps.Add(destroyStep);

            // First snapshot, with the destroy step pending. Its steps are copies, as in
            // ProvisionAsync.
            yield return new EnvironmentOperationProgressDto
            {
                EnvironmentName = progress.EnvironmentName,
                SupabaseTokenExpired = progress.SupabaseTokenExpired,
                AzureReauthRequired = progress.AzureReauthRequired,
                Completed = progress.Completed,
                Success = progress.Success,
                ErrorMessage = progress.ErrorMessage,
                Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                        {
                            StepName = s.StepName,
                            IsCompleted = s.IsCompleted,
                            ErrorMessage = s.ErrorMessage
                        })]
            };

            OperationResultDto? response = null;
            try
            {
                // Unlike provisioning, this call keeps the Supabase preflight as well as the Azure
                // one.
                response = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ZensaVexCloudManager",
                    "DestroyZensaVexCloudEnvironmentAsync",
                    new DestroyZensaVexCloudEnvironmentRequestDto()
                    {
                        ProjectId = context.Request.ProjectId,
                        EnvironmentName = context.Request.EnvironmentName
                    },
                    skipSupabasePreflight: false,
                    skipAzurePreflight: false
                );
            }
            catch (Exception ex)
            {
                // Any exception becomes the step's error message and is not rethrown.
                destroyStep.ErrorMessage = ex.Message;
            }

            if (response == null)
            {
                // A caught exception message is kept. "Destroy failed." is used only when the
                // reply is null and nothing was thrown.
                if (destroyStep.ErrorMessage == null)
                    destroyStep.ErrorMessage = "Destroy failed.";
            }
            else if (response.Success == false)
            {
                // A null server message here falls through to the fallback text in the failure
                // snapshot.
                destroyStep.ErrorMessage = response.Message;
            }
            else
            {
                // Only a reply with Success true marks the step done. That value decides which
                // final snapshot follows.
                destroyStep.IsCompleted = true;
            }

            // Second snapshot, showing the destroy outcome. Completed and Success still carry
            // progress's default values.
            yield return new EnvironmentOperationProgressDto
            {
                EnvironmentName = progress.EnvironmentName,
                SupabaseTokenExpired = progress.SupabaseTokenExpired,
                AzureReauthRequired = progress.AzureReauthRequired,
                Completed = progress.Completed,
                Success = progress.Success,
                ErrorMessage = progress.ErrorMessage,
                Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                        {
                            StepName = s.StepName,
                            IsCompleted = s.IsCompleted,
                            ErrorMessage = s.ErrorMessage
                        })]
            };

            // Failure path. The snapshot is marked Completed with Success false, and its error
            // falls back to "Destroy failed." when the step has no message.
            if (!destroyStep.IsCompleted)
            {
                yield return new EnvironmentOperationProgressDto
                {
                    EnvironmentName = progress.EnvironmentName,
                    SupabaseTokenExpired = progress.SupabaseTokenExpired,
                    AzureReauthRequired = progress.AzureReauthRequired,
                    Completed = true,
                    Success = false,
                    ErrorMessage = destroyStep.ErrorMessage ?? "Destroy failed.",
                    Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                            {
                                StepName = s.StepName,
                                IsCompleted = s.IsCompleted,
                                ErrorMessage = s.ErrorMessage
                            })]
                };
                // Stops the stream so that the success snapshot cannot follow a failure.
                yield break;
            }

            // Final success snapshot with ErrorMessage cleared. Either path ends after three
            // snapshots.
            yield return new EnvironmentOperationProgressDto
            {
                EnvironmentName = progress.EnvironmentName,
                SupabaseTokenExpired = progress.SupabaseTokenExpired,
                AzureReauthRequired = progress.AzureReauthRequired,
                Completed = true,
                Success = true,
                ErrorMessage = null,
                Steps = [.. progress.Steps.Select(s => new EnvironmentOperationStepDto
                        {
                            StepName = s.StepName,
                            IsCompleted = s.IsCompleted,
                            ErrorMessage = s.ErrorMessage
                        })]
            };
        }
    }
}
