/*
 * Changes the SKU of one resource, found by its key, within a project's environment.
 */
namespace Contracts.Dto.Environments;

public class UpdateEnvironmentResourceSkuRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string ResourceKey { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
}
