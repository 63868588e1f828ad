using Contracts.Dto.LocalGit;

namespace Contracts.Dto.Tasks;

public class TaskCompletionResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? CommitSha { get; set; }
    public BuildResultDto? BackendBuild { get; set; }
    public BuildResultDto? FrontendBuild { get; set; }
    public string? ThreadId { get; set; }
    public bool NewThread { get; set; }
    public bool ShouldRefreshThread { get; set; }
    public string? RefreshThreadToken { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
}
