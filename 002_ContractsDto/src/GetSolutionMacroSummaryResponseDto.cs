/*
 * Wraps artifact type summaries in a list that starts empty rather than null.
 */
namespace Contracts.Dto;

public class GetSolutionMacroSummaryResponseDto()
{
    public List<ArtifactTypeSummaryDto> ArtifactGroups { get; set; } = [];
}
