using Contracts.Dto.CoreContext;

namespace Contracts.Dto;

/// <summary>
/// Tool call DTO for upserting/removing user-types from the Requirements agent without projectId.
/// </summary>
public class UpdateUserTypesToolCallDto
{
    /// <summary>
    /// Upsert and RemoveKeys both default to empty lists, so either may be omitted independently.
    /// </summary>
    public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
