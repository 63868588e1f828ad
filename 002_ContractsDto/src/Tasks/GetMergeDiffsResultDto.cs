/*
 * Holds the file diffs returned for a merge; the list is empty when none are set.
 */
namespace Contracts.Dto.Tasks;

public class GetMergeDiffsResultDto
{
    public List<FileDiffDto> FileDiffs { get; set; } = new();
}
