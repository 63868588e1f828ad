namespace Contracts.Dto;

public class GetProjectFileTreeRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
}

public class GetProjectFileTreeAtRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// Folder relative to the project root; null or empty means the root.
    /// </summary>
    public string? BaseDirectory { get; set; }
}
