/*
 * The request names a project by optional ids and a name. The response lists changed files, each a
 * relative path with a diff type, alongside config diffs.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class ListChangedFilesRequestDto
{
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
}

public class ListChangedFilesResponseDto
{
    public List<ChangedFileDto> ChangedFiles { get; set; } = [];
    public List<ConfigDiffDto> ConfigDiffs { get; set; } = [];
}

public class ChangedFileDto
{
    public string RelativePath { get; set; } = string.Empty;
    /// <summary>
    /// Holds DiffType's zero value when not set.
    /// </summary>
    public DiffType DiffType { get; set; }
}
