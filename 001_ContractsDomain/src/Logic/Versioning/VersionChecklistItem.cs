/*
 * Checklist entry with a fresh Guid id, empty text and a done flag, shaped like TaskChecklistItem.
 */
using System;

namespace Contracts.Domain.Logic.Versioning;

public class VersionChecklistItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = string.Empty;
    public bool IsDone { get; set; }
}
