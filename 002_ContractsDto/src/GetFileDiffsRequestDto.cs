/*
 * Asks for the diffs of the listed files; the project and task ids are optional.
 */
namespace Contracts.Dto;

public class GetFileDiffsRequestDto
{
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public string? ProjectName { get; set; }
    public List<string> FilePaths { get; set; } = new();
}
