namespace Contracts.Dto;

public class UndoFileChangesRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string RelativeFilePath { get; set; } = string.Empty;
}

public class UndoAllTaskChangesRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}
