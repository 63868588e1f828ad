namespace Contracts.Dto;

/// <summary>Answer of creating a repository on the git host; Repository is null on failure.</summary>
public class CreateRepoResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public RepositoryDto? Repository { get; set; }
}

public class RepositoryDto
{
    public string Name { get; set; } = string.Empty;
    public RepositoryOwnerDto Owner { get; set; } = new();
}

public class RepositoryOwnerDto
{
    public string UserName { get; set; } = string.Empty;
}
