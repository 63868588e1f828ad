namespace Contracts.Dto;

public class ShadcnToolRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? Operation { get; set; }
    public List<string>? Registries { get; set; }
    public string? Query { get; set; }
    public int? Limit { get; set; }
    public int? Offset { get; set; }
    public List<string>? ComponentNames { get; set; }
    public bool OverwriteExisting { get; set; }
}

public class ShadcnToolResultDto
{
    public bool Success { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string? Message { get; set; }
    public string? Output { get; set; }
    public List<string> ViewedItems { get; set; } = new();
    public List<string> ComponentNames { get; set; } = new();
}
