/*
 * A file listed by its name and path, both possibly null.
 */
namespace Contracts.Dto;

public class FileEntryDto
{
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
}
