namespace Contracts.Dto.CoreContext;

/// <summary>
/// A workflow in the planning overview.
/// </summary>
public class SimpleWorkflowDto
{
}
