/*
 * Quote state for one project version, with optional UTC request and completion times.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class VersionQuoteDto
{
    public Guid ProjectVersionId { get; set; }
    public VersionQuoteState State { get; set; }
    public DateTime? RequestedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}
