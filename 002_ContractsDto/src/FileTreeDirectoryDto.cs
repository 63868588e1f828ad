using Contracts.Domain.Enums;
using System.Text.Json.Serialization;

namespace Contracts.Dto;

public class FileTreeDirectoryDto
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Back-reference for walking up the tree; not serialized, so a tree does not form a cycle in
    /// JSON.
    /// </summary>
    [JsonIgnore]
    public FileTreeDirectoryDto? ParentDirectory { get; set; }
    public List<FileTreeDirectoryDto> Children { get; set; } = new();
    public int ChildCount { get; set; }
    public List<FileTreeFileDto> ChangedFiles { get; set; } = new();
}

public class FileTreeFileDto
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DiffType DiffState { get; set; }
}
