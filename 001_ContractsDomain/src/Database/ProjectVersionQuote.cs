/*
 * Tracks a quote for one project version by id, with its state and optional request and completion
 * times.
 */
using Contracts.Domain.Enums;
using System;

namespace Contracts.Domain.Database;

public class ProjectVersionQuote : BaseEntity
{
    public Guid ProjectVersionId { get; set; }
    public VersionQuoteState State { get; set; }
    public DateTime? RequestedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}
