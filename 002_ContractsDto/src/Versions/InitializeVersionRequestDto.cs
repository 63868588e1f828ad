using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;

namespace Contracts.Dto.Versions;

public class InitializeVersionRequestDto
{
    public Guid ProjectId { get; set; }
}

public class InitializeVersionResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public VersionDto? Version { get; set; }
    public bool CreatedVersion { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
}

public class EnsureVersionBranchRequestDto
{
    public Guid ProjectId { get; set; }
}

public class EnsureVersionBranchResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public VersionDto? Version { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
}
