/*
 * Asks to store a named secret value for a project, and reports the id the stored secret was
 * given.
 */
namespace Contracts.Dto.Environments;

public class StoreProjectSecretRequestDto
{
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SecretValue { get; set; } = string.Empty;
}

public class StoreProjectSecretResponseDto
{
    public bool Success { get; set; }
    public Guid SecretId { get; set; }
}

/// <summary>
/// General secret result; SecretId is nullable here, unlike in the store response.
/// </summary>
public class SecretOperationResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Guid? SecretId { get; set; }
}
