namespace Contracts.Dto.Environments;

/// <summary>
/// A tier offered for a cloud environment.
/// </summary>
public class EnvironmentTierOptionDto
{
}
