/*
 * Upserts user-type items and removes others by key for one project version; both lists start
 * empty.
 */
using Contracts.Dto.CoreContext;

namespace Contracts.Dto.Versions;

public class UpdateVersionUserTypesRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
