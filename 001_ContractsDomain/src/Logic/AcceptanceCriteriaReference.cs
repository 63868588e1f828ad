/*
 * Points to one acceptance criterion by its workflow, user story and position.
 */
using System;

namespace Contracts.Domain.Logic;

public class AcceptanceCriteriaReference
{
    public Guid WorkflowId { get; set; }
    public int UserStoryId { get; set; }
    public int AcceptanceCriteriaIndex { get; set; }
}
