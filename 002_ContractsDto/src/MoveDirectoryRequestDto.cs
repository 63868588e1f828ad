/*
 * Names a project plus source and target relative directory paths, all empty by default.
 */
namespace Contracts.Dto;

public class MoveDirectoryRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string SourceRelativeDirectoryPath { get; set; } = string.Empty;
    public string TargetRelativeDirectoryPath { get; set; } = string.Empty;
}
