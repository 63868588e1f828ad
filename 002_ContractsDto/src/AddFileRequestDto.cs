/*
 * Requests that add, delete or rename one file of a named project, each file given by a relative
 * path.
 */
namespace Contracts.Dto;

public class AddFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
    /// <summary>
    /// The full text the new file is written with.
    /// </summary>
    public string Content { get; set; } = string.Empty;
}

public class DeleteFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
}

public class RenameFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// A rename names both the current relative path and the new one.
    /// </summary>
    public string SourceRelativeFilePath { get; set; } = string.Empty;
    public string TargetRelativeFilePath { get; set; } = string.Empty;
}
