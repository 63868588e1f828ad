/*
 * Plain holder for a file's name, path and text content.
 */
namespace Contracts.Domain.Logic;

public class SimpleFile
{
    public string Name { get; set; }
    public string Path { get; set; }
    public string Content { get; set; }
}
