namespace Contracts.Dto.CoreContext;

/// <summary>
/// A term defined in the system context.
/// </summary>
public class TermDefinitionDto
{
}
