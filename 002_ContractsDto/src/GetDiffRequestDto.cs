/*
 * The request names a project by optional ids and a name, and the response holds file and config
 * diff lists that both start empty.
 */
namespace Contracts.Dto;

public class GetDiffsRequestDto
{
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
}

public class GetDiffsResponseDto
{
    public List<FileDiffDto> FileDiffs { get; set; } = [];
    public List<ConfigDiffDto> ConfigDiffs { get; set; } = [];
}
