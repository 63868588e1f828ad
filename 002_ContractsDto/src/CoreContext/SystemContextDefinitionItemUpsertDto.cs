namespace Contracts.Dto.CoreContext;

/// <summary>
/// A definition item to add or replace in the system context.
/// </summary>
public class SystemContextDefinitionItemUpsertDto
{
}
