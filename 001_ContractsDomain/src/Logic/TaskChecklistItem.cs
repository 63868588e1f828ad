/*
 * Checklist entry with a fresh Guid id, empty text and a done flag.
 */
using System;

namespace Contracts.Domain.Logic;

public class TaskChecklistItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = string.Empty;
    public bool IsDone { get; set; }
}
