/*
 * Flat view of one environment of a project. Every scalar field is text that starts as an empty
 * string, so a resource that is absent reads as empty rather than null.
 */
namespace Contracts.Dto.Environments;

/// <summary>
/// One environment of a project with its Supabase and Azure resources and its config values.
/// </summary>
public class FullEnvironmentInfoDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string EnvironmentName { get; set; } = string.Empty;
    public string CommitSha { get; set; } = string.Empty;
    public string SupabaseProjectName { get; set; } = string.Empty;
    public string SupabaseProjectRef { get; set; } = string.Empty;
    /// <summary>
    /// The port is held as text, not as a number.
    /// </summary>
    public string SupabasePort { get; set; } = string.Empty;
    public string SupabaseHost { get; set; } = string.Empty;
    public string AzureAppServicePlanName { get; set; } = string.Empty;
    public string AzureAppServicePlanId { get; set; } = string.Empty;
    public string AzureAppServicePlanSku { get; set; } = string.Empty;
    public string AzureAppServiceName { get; set; } = string.Empty;
    public string AzureAppServiceUrl { get; set; } = string.Empty;
    public string AzureStaticWebAppName { get; set; } = string.Empty;
    public string AzureStaticWebAppUrl { get; set; } = string.Empty;
    public string AzureStaticWebAppSku { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty; holds the text of a problem found with the environment.
    /// </summary>
    public string IssueMessage { get; set; } = string.Empty;
    /// <summary>
    /// Config values of this environment; the list starts empty until filled.
    /// </summary>
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
}
