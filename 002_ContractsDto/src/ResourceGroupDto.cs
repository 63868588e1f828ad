namespace Contracts.Dto;

public class ResourceGroupDto
{
    public string Id { get; set; } = string.Empty;
    public string ResourceGroupName { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
}

public class AppServicePlanDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string SkuName { get; set; } = string.Empty;
}

public class StaticWebAppInfoDto
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The default host name, without a scheme.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string? DeploymentToken { get; set; }
    public string? Sku { get; set; }
}
