namespace Contracts.Dto;

/// <summary>
/// Artifacts of one type in the solution summary.
/// </summary>
public class ArtifactTypeSummaryDto
{
}
