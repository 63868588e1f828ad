/*
 * Names a backend file of a project from which to generate a frontend file.
 */
namespace Contracts.Dto;

public class GenerateFrontEndFileFromBackendRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
}
