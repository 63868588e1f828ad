/*
 * Work unit linked by id to a hire request and a workflow, with name, description, acceptance
 * criteria, state, and creation and last-update times.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

public class ZensaVexWorkUnit : BaseEntity
{
    public Guid HireRequestId { get; set; }
    public Guid WorkflowId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public List<string> AcceptanceCriteria { get; set; } = new();
    public ZensaVexWorkUnitState State { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastUpdatedUtc { get; set; }
}
