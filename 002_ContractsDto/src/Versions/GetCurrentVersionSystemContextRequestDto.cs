namespace Contracts.Dto.Versions;

public class GetCurrentVersionSystemContextRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    /// <summary>
    /// Optional scope name, for example "workflow", "user-type", or "term-definition".
    /// </summary>
    public string Scope { get; set; } = string.Empty;
}
