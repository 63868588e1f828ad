/*
 * Fetches workspace and project records through a cloud method invoker, turning a null reply into
 * an exception with a localized message, and prepares an environment's config list from project
 * data. Each config helper first creates the list if it is null, then matches entries by name,
 * ignoring case, together with config type. The step checks read a step's error message and
 * completion flag.
 */
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Managers;

public partial class LocalProjectManager : IManagerService
{
	private async Task<WorkspaceDto> GetWorkspaceByIdAsync(Guid workspaceId)
	{
		var t = await _localizerFactory.CreateAsync();
		return await _cloudServiceAccessor.InvokeCloudMethodAsync<WorkspaceDto>(
			"WorkspaceManager",
			"GetWorkspaceByIdAsync",
			new WorkspaceIdDto { WorkspaceId = workspaceId }) ?? throw new Exception(t.T(LocalStringKey.Common_WorkspaceNotFound));
	}

	private async Task<ProjectFullDto> GetProjectByIdAsync(Guid projectId)
	{
		var t = await _localizerFactory.CreateAsync();
		return await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull",
				   new ProjectIdDto { ProjectId = projectId }) ??
			   throw new Exception(t.T(LocalStringKey.Common_ProjectNotFound));
	}

	/// <summary>
	/// A step counts as errored when its message has any non-whitespace text; null, empty or blank
	/// messages do not.
	/// </summary>
	internal static bool HasStepError(EnvironmentOperationStepDto step) => !string.IsNullOrWhiteSpace(step.ErrorMessage);

	internal static bool HasStepErrorMessage(EnvironmentOperationStepDto step) => !string.IsNullOrWhiteSpace(step.ErrorMessage);

	internal static void MergeProjectConfigValues(ProjectFullDto proj, ProjectEnvironmentDto env)
	{
		env.ConfigValues ??= [];
		foreach (var projectConfig in proj.ConfigValues ?? [])
		{
			// Existing environment entries always win: an environment "apikey" EnvVar blocks a
			// project "ApiKey" EnvVar, but not a project "ApiKey" AppSetting.
			var existing = env.ConfigValues.FirstOrDefault(c => string.Equals(c.Name, projectConfig.Name, StringComparison.OrdinalIgnoreCase) && c.Type == projectConfig.Type);
			if (existing != null)
				continue;
			// Secret project values are copied with an empty value, so only the name, type, secret
			// flag and description carry over.
			env.ConfigValues.Add(new ConfigValueDto
			(
				projectConfig.Name,
				projectConfig.Type,
				projectConfig.IsSecret ? string.Empty : projectConfig.Value,
				projectConfig.IsSecret,
				null,
				projectConfig.Description
			));
		}
	}

	internal static void ApplyAppMetadataConfigValues(ProjectFullDto proj, ProjectEnvironmentDto env)
	{
		env.ConfigValues ??= [];
		// A null friendly name falls back to the project name, and a null description becomes
		// empty.
		var friendlyName = proj.UserFriendlyName ?? proj.Name;
		var description = proj.Description ?? string.Empty;
		UpsertConfigValue("AppName", ConfigType.AppSetting, friendlyName);
		UpsertConfigValue("VITE_ALLOW_SIGNUP", ConfigType.EnvVar, "true");
		// AppName and VITE_APP_NAME are kept in sync.
		UpsertConfigValue("VITE_APP_NAME", ConfigType.EnvVar, friendlyName);
		UpsertConfigValue("VITE_APP_DESCRIPTION", ConfigType.EnvVar, description);

		// Overwriting an entry also clears its secret flag and secret id, so a former secret
		// becomes a plain value.
		void UpsertConfigValue(string name, ConfigType type, string value)
		{
			var existing = env.ConfigValues.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) && c.Type == type);

			if (existing != null)
			{
				existing.Value = value;
				existing.IsSecret = false;
				existing.SecretId = null;
			}
			else
			{
				env.ConfigValues.Add(new ConfigValueDto(name, type, value, false));
			}
		}
	}

	internal static string GetBackendUrl(ProjectEnvironmentDto env)
	{
		if (!string.IsNullOrWhiteSpace(env.AzureAppServiceUrl))
			return env.AzureAppServiceUrl;

		if (!string.IsNullOrWhiteSpace(env.ZensaVexCloudDomainName))
			return $"https://{env.ZensaVexCloudDomainName.Trim().TrimStart('.')}";

		return string.Empty;
	}

	internal static void ApplyApiUrlConfigValue(ProjectEnvironmentDto env)
	{
		env.ConfigValues ??= [];

		var apiUrl = GetBackendUrl(env);
		// Only inject VITE_API_URL when the backend URL is already available.
		if (string.IsNullOrWhiteSpace(apiUrl))
			return;

		var existing = env.ConfigValues.FirstOrDefault(c => string.Equals(c.Name, "VITE_API_URL", StringComparison.OrdinalIgnoreCase) && c.Type == ConfigType.EnvVar);
		if (existing != null)
		{
			existing.Value = apiUrl;
			existing.IsSecret = false;
			existing.SecretId = null;
		}
		else
		{
			env.ConfigValues.Add(new ConfigValueDto("VITE_API_URL", ConfigType.EnvVar, apiUrl, false));
		}
	}

	/// <summary>
	/// Unlike the error checks above, a step that has an error message but is already completed is
	/// not counted as failed.
	/// </summary>
	internal static bool IsFailedIncompleteStep(EnvironmentOperationStepDto step) => !string.IsNullOrWhiteSpace(step.ErrorMessage) && !step.IsCompleted;
}
