namespace Contracts.Dto.Versions;

/// <summary>
/// The task view of a version's planning.
/// </summary>
public class ProjectTaskViewDto
{
}
