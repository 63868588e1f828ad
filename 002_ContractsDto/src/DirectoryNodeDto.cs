/*
 * A node of a directory tree: its nested subdirectories and the files directly inside it.
 */
namespace Contracts.Dto;

public class DirectoryNodeDto
{
    public string? Name { get; set; }
    public List<DirectoryNodeDto> Subdirectories { get; set; } = new();
    public List<FileEntryDto> Files { get; set; } = new();
}
