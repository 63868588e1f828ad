namespace Contracts.Dto;

public class FileDiffDto
{
    public string RelativePath { get; set; } = string.Empty;
}
