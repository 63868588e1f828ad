/*
 * Wraps the config matrix rows for a deployment preview.
 */
namespace Contracts.Dto.Environments;

public class PreviewDeploymentConfigMatrixDto
{
    public List<ConfigMatrixRowDto> ConfigMatrix { get; set; } = [];
}
