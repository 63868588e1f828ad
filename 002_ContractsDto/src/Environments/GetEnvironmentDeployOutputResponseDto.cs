/*
 * Optional local artifact output path, primary artifact path and primary artifact file name.
 */
namespace Contracts.Dto.Environments;

public class GetEnvironmentDeployOutputResponseDto
{
    public string? LocalArtifactOutputPath { get; set; }
    public string? LocalPrimaryArtifactPath { get; set; }
    public string? PrimaryArtifactFileName { get; set; }
}
