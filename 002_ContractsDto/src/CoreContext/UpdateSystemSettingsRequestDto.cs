/*
 * Three project-scoped update requests: one sets the device platform posture, and the other two
 * edit keyed definition lists by upserting items and removing keys.
 */
using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto.CoreContext;

public class UpdateDevicePlatformPostureRequestDto
{
    public Guid ProjectId { get; set; }
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
}

public class UpdateTermDefinitionsRequestDto
{
    public Guid ProjectId { get; set; }
    public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();
    /// <summary>
    /// Both lists start empty rather than null, so a sender may supply only one of them.
    /// </summary>
    public List<string> RemoveKeys { get; set; } = new();
}

public class UpdateUserTypesRequestDto
{
    public Guid ProjectId { get; set; }
    public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
