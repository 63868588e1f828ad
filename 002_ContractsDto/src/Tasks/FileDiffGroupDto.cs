/*
 * A named group of file diffs; Files starts as an empty list, not null.
 */
namespace Contracts.Dto.Tasks;

public class FileDiffGroupDto
{
    public string GroupName { get; set; } = string.Empty;
    public List<FileDiffDto> Files { get; set; } = new();
}
