/*
 * Describes one named artifact change: its diff kind, its artifact type and its ordered
 * instructions.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class ArtifactChange
{
    public DiffType DiffType { get; set; }
    public string Name { get; set; }
    public ArtifactType ArtifactType { get; set; }
    public List<string> Instructions { get; set; } = [];
}
