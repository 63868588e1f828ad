/*
 * Directory tree: each node holds its name, relative path, analysis text, child nodes and file
 * entries; FileEntry makes its own Guid Id without deriving from BaseEntity.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

public class DirectoryNode : BaseEntity
{
    public string? Name { get; set; }
    public string? RelativePath { get; set; }
    public string? Analysis { get; set; }
    public List<DirectoryNode> Subdirectories { get; set; } = new List<DirectoryNode>();
    public List<FileEntry> Files { get; set; } = new List<FileEntry>();
}

public class FileEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? Name { get; set; }
    public string? RelativePath { get; set; }
}
