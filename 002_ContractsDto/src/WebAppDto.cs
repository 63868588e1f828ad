namespace Contracts.Dto;

/// <summary>
/// DTO for Azure Web App information.
/// </summary>
public class WebAppDto
{
    /// <summary>
    /// Gets or sets the web app name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the web app URL (DefaultHostName).
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the publish-profile XML, used to deploy to this web app via Kudu ZIP deploy.
    /// </summary>
    public string PublishProfileXml { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the managed App Service plan ARM id that hosts this web app.
    /// </summary>
    public string AppServicePlanId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the managed App Service plan name that hosts this web app.
    /// </summary>
    public string AppServicePlanName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the managed shared App Service plan SKU name for this web app, for example B1.
    /// </summary>
    public string AppServicePlanSku { get; set; } = string.Empty;
}
