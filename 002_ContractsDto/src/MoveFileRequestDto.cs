/*
 * Names a project plus source and target relative file paths, all empty by default.
 */
namespace Contracts.Dto;

public class MoveFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string SourceRelativeFilePath { get; set; } = string.Empty;
    public string TargetRelativeFilePath { get; set; } = string.Empty;
}
