namespace Contracts.Dto.CoreContext;

/// <summary>
/// A workflow listed by id and name.
/// </summary>
public class WorkflowIdNameDto
{
}
