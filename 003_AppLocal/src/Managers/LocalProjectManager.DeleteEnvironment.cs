/*
 * Deletes one named environment of a project and reports progress as an async stream of progress
 * items. It first runs preflight checks: provisioning info from the cloud, a project lookup,
 * Supabase token validation, and, where needed, Azure sign-in and subscription permissions. It
 * then has the provider-specific engine deprovision infrastructure, re-fetches the project, and
 * has the Supabase engine deprovision. If the refreshed environment record holds no resource
 * identifiers, it removes the local secret and the environment entry and persists the project;
 * Azure projects then get resource-group cleanup. Local helpers share envprogress,
 * encounteredError, lastError and deprovisionContext, and each failure ends the stream with an
 * error-only item.
 */
using Azure.Core;
using Azure.ResourceManager.AppService;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Dto.Projects;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Microsoft.AspNetCore.Http;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Xml.Linq;
using Contracts.Domain;
using Microsoft.AspNetCore.Http.Features;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Utilities.I18n;
using Azure;

namespace App.Local.Managers
{
	public partial class LocalProjectManager : App.ServiceInvoker.Interfaces.IManagerService
	{
		/// <summary>
		/// Most yielded items are copies, but items relayed from EnumerateDeprovisioningAsync are
		/// the shared envprogress object itself, so a consumer that keeps them may see their Steps
		/// replaced by later stages.
		/// </summary>
		[App.ServiceInvoker.Attributes.RequireAuthenticated]
		public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteEnvironmentAsync(DeleteEnvironmentRequestDto request)
		{
			var localizer = await _localizerFactory.CreateAsync();
			// Assumes a signed-in user; a null UserId throws here before anything is yielded.
			var userId = _userContextService.UserId!.Value;
			// The token is null when no Supabase entry is stored for this user; the blank check
			// after validation turns that into the token-expired failure.
			var supabasePat = App.Local.Accessors.SecureLocalStorage.GetSupabaseToken(userId.ToString())?.Pat;
			// Mutable accumulator read by every helper; CreateProgressSnapshot copies it so
			// earlier yields are not changed by later mutations.
			var envprogress = new EnvironmentOperationProgressDto
			{
				Steps = new List<EnvironmentOperationStepDto>()
			};
			// Validate provisioning information for the workspace from Control Server
			ProjectProvisioningInfoDto? provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
				"ProjectManager", 
				"GetProjectProvisioningInfoAsync", 
				new ProjectIdDto { ProjectId = request.ProjectId },
				encodeResult: false);

			var preflightStep = new EnvironmentOperationStepDto
			{
				StepName = localizer.T(LocalStringKey.Project_StepPreflightChecks),
				IsCompleted = false
			};
			envprogress.EnvironmentName = request.EnvironmentName;
			envprogress.Steps.Add(preflightStep);
			// The first item shows the preflight step as pending before any check has run.
			yield return CreateProgressSnapshot();
			// Every preflight failure follows the same shape: a snapshot showing the failed step,
			// then an error-only item, then the stream ends.
			if (provisioningInfo == null)
			{
				preflightStep.ErrorMessage = localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
				yield return CreateProgressSnapshot();
				yield return CreateErrorProgress(preflightStep.ErrorMessage);
				yield break;
			}
			ProjectFullDto? currentProject = null;
			string? preflightErrorMessage = null;
			try
			{
				currentProject = await GetProjectByIdAsync(request.ProjectId);
			}
			catch (Exception ex)
			{
				preflightErrorMessage = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
			}
			// A thrown lookup (with its message) and a null result both fail preflight; the
			// exception text wins over the generic not-found text.
			if (!string.IsNullOrWhiteSpace(preflightErrorMessage) || currentProject == null)
			{
				preflightStep.ErrorMessage = preflightErrorMessage ?? localizer.T(LocalStringKey.Common_ProjectNotFound);
				yield return CreateProgressSnapshot();
				yield return CreateErrorProgress(preflightStep.ErrorMessage);
				yield break;
			}
			bool usesZensaVexCloud = currentProject.DeploymentProvider == DeploymentProviderType.ZensaVexCloud;
			// A blank Supabase organization id stops preflight before any token is checked.
			if (string.IsNullOrWhiteSpace(provisioningInfo.SupabaseOrganizationId))
			{
				preflightStep.ErrorMessage = localizer.T(LocalStringKey.Project_WorkspaceMissingSupabaseOrAzureConnections);
				yield return CreateProgressSnapshot();
				yield return CreateErrorProgress(preflightStep.ErrorMessage);
				yield break;
			}
			Task<bool> patValidationTask = _supabaseEngine.IsPatValidAsync(supabasePat!);
			Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(20));
			// Races validation against a 20-second delay; WhenAny completes with whichever task
			// finishes first, so a slow check leaves supabaseTokenValid false.
			Task completedTask = await Task.WhenAny(patValidationTask, timeoutTask);
			bool supabaseTokenValid = false;
			if (completedTask == timeoutTask)
			{
				envprogress.ErrorMessage = localizer.T(LocalStringKey.Project_SupabasePatValidationTimedOut);
			}
			else
			{
				supabaseTokenValid = await patValidationTask;
			}
			// Here the error goes on envprogress rather than on the step. If validation timed out,
			// the timeout message already set is kept; otherwise the generic expired-or-invalid
			// text is used, and SupabaseTokenExpired is flagged for the caller.
			if (string.IsNullOrWhiteSpace(supabasePat) || !supabaseTokenValid)
			{
				envprogress.SupabaseTokenExpired = true;
				envprogress.ErrorMessage = string.IsNullOrWhiteSpace(envprogress.ErrorMessage) ? localizer.T(LocalStringKey.Project_SupabasePatExpiredOrInvalid) : envprogress.ErrorMessage;
				yield return CreateProgressSnapshot();
				yield return CreateErrorProgress(envprogress.ErrorMessage);
				yield break;
			}
			// Azure sign-in is checked only for non-ZensaVexCloud projects that have a
			// subscription id. The ZensaVexCloud path needs no Azure token.
			bool shouldValidateAzureAuth = !usesZensaVexCloud && !string.IsNullOrWhiteSpace(provisioningInfo.AzureSubscriptionId);
			if (shouldValidateAzureAuth)
			{
				// Same 20-second race as the Supabase check, this time around token generation for
				// the workspace's tenant.
				Task<(string token, string errorMessage)> azureValidationTask = _azureSdkAccessor.GenerateAccessTokenForTenant(_userContextService.UserId!.Value, provisioningInfo.AzureTenantId);
				Task azureValidationTimeoutTask = Task.Delay(TimeSpan.FromSeconds(20));
				Task azureCompletedTask = await Task.WhenAny(azureValidationTask, azureValidationTimeoutTask);
				string azureAccessToken = string.Empty;
				string azureValidationError = string.Empty;
				if (azureCompletedTask == azureValidationTimeoutTask)
				{
					azureValidationError = localizer.T(LocalStringKey.Project_AzureAuthTimedOut);
				}
				else
				{
					(
						azureAccessToken,
						azureValidationError) = await azureValidationTask;
				}
				// A timeout or a returned error both set AzureReauthRequired on the following
				// snapshot.
				if (!string.IsNullOrWhiteSpace(azureValidationError))
				{
					envprogress.AzureReauthRequired = true;
					preflightStep.ErrorMessage = azureValidationError;
					yield return CreateProgressSnapshot();
					yield return CreateErrorProgress(preflightStep.ErrorMessage ?? localizer.T(LocalStringKey.Project_AzureAuthRequired));
					yield break;
				}
				(
					bool hasCrudPermissions,
					string? permissionCheckError) = await _azureSdkAccessor.CheckSubscriptionCrudPermissions(provisioningInfo.AzureSubscriptionId, azureAccessToken);
				// Failure is decided only by a non-blank error string; the message includes the
				// subscription id and that error.
				if (!string.IsNullOrWhiteSpace(permissionCheckError))
				{
					preflightStep.ErrorMessage = string.Format(localizer.T(LocalStringKey.Project_AzureInsufficientPermissionsForSubscription), provisioningInfo.AzureSubscriptionId, permissionCheckError);
					yield return CreateProgressSnapshot();
					yield return CreateErrorProgress(preflightStep.ErrorMessage);
					yield break;
				}
			}
			// Preflight counts as passed here; for projects that skip Azure validation, only the
			// Supabase checks stood in the way.
			preflightStep.IsCompleted = true;
			yield return CreateProgressSnapshot();

			ProjectFullDto? activeProject = null;
			string? catchErrorMessage = null;
			try
			{
				// The project is fetched again after preflight; failures from here on yield only
				// an error item, with no step snapshot.
				activeProject = await GetProjectByIdAsync(request.ProjectId);
			}
			catch (Exception ex)
			{
				catchErrorMessage = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
				activeProject = null;
			}
			if (!string.IsNullOrWhiteSpace(catchErrorMessage))
			{
				yield return CreateErrorProgress(catchErrorMessage);
				yield break;
			}
			if (activeProject == null)
			{
				yield return CreateErrorProgress(localizer.T(LocalStringKey.Common_ProjectNotFound));
				yield break;
			}

			// Environment names are matched with ordinal, case-sensitive string equality.
			var activeEnvironment = activeProject.Environments.FirstOrDefault(e => e.Name == request.EnvironmentName);
			if (activeEnvironment == null)
			{
				yield return CreateErrorProgress(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, activeProject.Name));
				yield break;
			}

			// Both are set inside EnumerateDeprovisioningAsync whenever a step reports an error
			// while not completed, and then checked after each stage.
			bool encounteredError = false;
			string? lastError = null;
			// The deprovision context reuses the create-request type to carry just the project id
			// and environment name.
			var deprovisionContext = new Models.EnvironmentProvisioning.EnvironmentProvisioningContext
			{
				UserId = _userContextService.UserId!.Value,
				Request = new CreateEnvironmentRequestDto
				{
					ProjectId = request.ProjectId,
					EnvironmentName = request.EnvironmentName
				},
				ProvisioningInfo = provisioningInfo,
				Project = activeProject,
				Environment = activeEnvironment
			};

			// Only one provider engine runs: the project's DeploymentProvider picks this engine,
			// and any other value uses the Azure engine.
			if (activeProject.DeploymentProvider == DeploymentProviderType.ZensaVexCloud)
			{
				await foreach (var progress in EnumerateDeprovisioningAsync(_zensaVexCloudProvisioningEngine))
				{
					yield return progress;
				}
			}
			else
			{
				await foreach (var progress in EnumerateDeprovisioningAsync(_azureEnvironmentProvisioningEngine))
				{
					yield return progress;
				}
			}

			// The refetch happens only when the provider stage had no error, so the Supabase stage
			// sees the record as that stage left it; after an error, the Supabase stage still runs
			// with the earlier context.
			if (!encounteredError)
			{
				// Re-fetch the project from Control Server before the Supabase stop step.
				string? stopPreflightError = null;
				try
				{
					activeProject = await GetProjectByIdAsync(request.ProjectId);
					activeEnvironment = activeProject.Environments.FirstOrDefault(e => e.Name == request.EnvironmentName);
					if (activeEnvironment == null)
					{
						stopPreflightError = string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, activeProject.Name);
					}
					else
					{
						// Reassigning the captured variable is what the next
						// EnumerateDeprovisioningAsync call reads, because the local function uses
						// deprovisionContext when it is called.
						deprovisionContext = new Models.EnvironmentProvisioning.EnvironmentProvisioningContext
						{
							UserId = _userContextService.UserId!.Value,
							Request = new CreateEnvironmentRequestDto
							{
								ProjectId = request.ProjectId,
								EnvironmentName = request.EnvironmentName
							},
							ProvisioningInfo = provisioningInfo,
							Project = activeProject,
							Environment = activeEnvironment
						};
					}
				}
				catch (Exception ex)
				{
					stopPreflightError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
				}
				if (!string.IsNullOrWhiteSpace(stopPreflightError))
				{
					yield return CreateErrorProgress(stopPreflightError);
					yield break;
				}
				stopPreflightError = null; // handled above
			}

			// Supabase deprovisioning runs whether or not the provider stage failed, so a partial
			// failure still attempts database teardown.
			await foreach (var progress in EnumerateDeprovisioningAsync(_supabaseEnvironmentProvisioningEngine))
			{
				yield return progress;
			}
			// lastError holds the most recent failing step seen across both stages.
			if (encounteredError)
			{
				yield return CreateErrorProgress(lastError ?? localizer.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError));
				yield break;
			}

			string? refreshError = null;
			try
			{
				// A third fetch reads the environment record as both engines left it.
				activeProject = await GetProjectByIdAsync(request.ProjectId);
				activeEnvironment = activeProject.Environments.FirstOrDefault(e => e.Name == request.EnvironmentName);
			}
			catch (Exception ex)
			{
				refreshError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
			}
			if (!string.IsNullOrWhiteSpace(refreshError))
			{
				yield return CreateErrorProgress(refreshError);
				yield break;
			}
			if (activeEnvironment == null)
			{
				yield return CreateErrorProgress(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, activeProject.Name));
				yield break;
			}

			// The entry is removed only when every resource identifier is blank, zero or
			// Guid.Empty. If any identifier remains, the entry stays and the flow continues to
			// cleanup and completion without raising an error.
			if (string.IsNullOrWhiteSpace(activeEnvironment.SupabaseProjectRef) &&
				string.IsNullOrWhiteSpace(activeEnvironment.AzureAppServicePlanName) &&
				string.IsNullOrWhiteSpace(activeEnvironment.AzureAppServiceName) &&
				string.IsNullOrWhiteSpace(activeEnvironment.AzureStaticWebAppName) &&
				string.IsNullOrWhiteSpace(activeEnvironment.ZensaVexCloudMachineId) &&
				string.IsNullOrWhiteSpace(activeEnvironment.ZensaVexCloudFirewallId) &&
				string.IsNullOrWhiteSpace(activeEnvironment.ZensaVexCloudMachineIpV4) &&
				string.IsNullOrWhiteSpace(activeEnvironment.ZensaVexCloudRegion) &&
				string.IsNullOrWhiteSpace(activeEnvironment.ZensaVexCloudSizeSlug) &&
				string.IsNullOrWhiteSpace(activeEnvironment.ZensaVexCloudDomainName) &&
				activeEnvironment.ZensaVexCloudSshKeyId == 0 &&
				activeEnvironment.ZensaVexCloudSshKeyFingerprintSecretId == Guid.Empty &&
				activeEnvironment.ZensaVexCloudSshPrivateKeySecretId == Guid.Empty)
			{
				// The local secret is dropped before persisting; removing the entry mutates
				// activeProject, and that mutated project is what UpdateProjectInfo receives.
				App.Local.Accessors.SecureLocalStorage.RemoveProjectEnvironmentSecret(_userContextService.UserId!.Value.ToString(), activeProject.Id, request.EnvironmentName);
				activeProject.Environments.Remove(activeEnvironment);
				try
				{
					await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", activeProject, encodeResult: false);
				}
				catch (Exception ex)
				{
					// A persistence failure is only recorded here, so Azure cleanup still runs
					// before the error is reported.
					encounteredError = true;
					lastError = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentRemoval), ex.Message);
				}
			}

			EnvironmentOperationProgressDto? cleanupProgress = null;
			// ── Resource group deletion (Azure only) ─────────────────────
			if (activeProject.DeploymentProvider.GetValueOrDefault() == DeploymentProviderType.Azure)
			{
				cleanupProgress = await _environmentCleanupEngine.CleanupAzureResourceGroupIfUnusedAsync(activeProject, provisioningInfo);
			}
			if (cleanupProgress != null)
			{
				// A cleanup step counts as failed only if it is incomplete and has a message;
				// lastError becomes the last step with any message, or keeps its earlier value.
				bool cleanupHasFailure = cleanupProgress.Steps.Any(s => !s.IsCompleted && !string.IsNullOrWhiteSpace(s.ErrorMessage));
				if (cleanupHasFailure)
				{
					encounteredError = true;
					lastError = cleanupProgress.Steps.LastOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage ?? lastError;
				}
				// The cleanup steps replace envprogress.Steps, so deprovisioning steps no longer
				// appear in later snapshots.
				envprogress.Steps = cleanupProgress.Steps.Select(s => new EnvironmentOperationStepDto
				{
					StepName = s.StepName,
					IsCompleted = s.IsCompleted,
					ErrorMessage = s.ErrorMessage
				}).ToList();
				yield return CreateProgressSnapshot();
			}
			if (encounteredError)
			{
				yield return CreateErrorProgress(lastError ?? localizer.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError));
				yield break;
			}

			// ── Complete ──────────────────────────────────────────────────
			var completeStep = new EnvironmentOperationStepDto
			{
				StepName = localizer.T(LocalStringKey.Project_StepEnvironmentDeletionComplete),
				IsCompleted = true
			};
			// Concat builds a new list, so the step list in any item yielded earlier is left
			// unchanged.
			envprogress.Steps = envprogress.Steps.Concat(new[] { completeStep }).ToList();
			yield return CreateProgressSnapshot();
			// The final item repeats the steps but carries no error text or reauth and token
			// flags.
			yield return CreateCompletedProgress();
			yield break;

			// ── Local helpers for progress reporting ─────────────────────
			EnvironmentOperationProgressDto CreateProgressSnapshot()
			{
				// Copies each step so that later changes to envprogress do not change an item
				// already handed to the caller.
				return new EnvironmentOperationProgressDto
				{
					EnvironmentName = envprogress.EnvironmentName,
					ErrorMessage = envprogress.ErrorMessage,
					SupabaseTokenExpired = envprogress.SupabaseTokenExpired,
					AzureReauthRequired = envprogress.AzureReauthRequired,
					Steps = envprogress.Steps.Select(s => new EnvironmentOperationStepDto
					{
						StepName = s.StepName,
						IsCompleted = s.IsCompleted,
						ErrorMessage = s.ErrorMessage
					}).ToList()
				};
			}

			EnvironmentOperationProgressDto CreateErrorProgress(string? errorMessage)
			{
				// Error items carry only the environment name and the message: no steps and no
				// flags.
				return new EnvironmentOperationProgressDto
				{
					EnvironmentName = request.EnvironmentName,
					ErrorMessage = errorMessage
				};
			}

			EnvironmentOperationProgressDto CreateCompletedProgress()
			{
				// Unlike CreateProgressSnapshot, this takes the name from the request rather than
				// from envprogress, which an engine may have overwritten.
				return new EnvironmentOperationProgressDto
				{
					EnvironmentName = request.EnvironmentName,
					Steps = envprogress.Steps.Select(s => new EnvironmentOperationStepDto
					{
						StepName = s.StepName,
						IsCompleted = s.IsCompleted,
						ErrorMessage = s.ErrorMessage
					}).ToList()
				};
			}

			// ── Local helper delegate for generic deprovisioning ──────────
			async IAsyncEnumerable<EnvironmentOperationProgressDto> EnumerateDeprovisioningAsync(IEnvironmentProvisioningEngine targetEngine)
			{
				// Each engine item updates the shared error state and envprogress, then yields
				// envprogress itself rather than a copy.
				await foreach (var progress in targetEngine.DeprovisionAsync(deprovisionContext))
				{
					// The engine's environment name replaces the accumulator's, so later snapshots
					// show whatever name the engine reported.
					envprogress.EnvironmentName = progress.EnvironmentName;
					foreach (var step in progress.Steps)
					{
						// A step with a message that is marked completed does not count as an
						// error; for example, steps (A, completed, "warn") and (B, incomplete,
						// "x") set lastError to "x".
						if (!string.IsNullOrWhiteSpace(step.ErrorMessage) && !step.IsCompleted)
						{
							encounteredError = true;
							lastError = step.ErrorMessage;
						}
					}
					// Replaces rather than appends, so envprogress mirrors only the engine's
					// latest step list.
					envprogress.Steps = progress.Steps.Select(s => new EnvironmentOperationStepDto
					{
						StepName = s.StepName,
						IsCompleted = s.IsCompleted,
						ErrorMessage = s.ErrorMessage
					}).ToList();
					yield return envprogress;
				}
			}
		}
	}
}
