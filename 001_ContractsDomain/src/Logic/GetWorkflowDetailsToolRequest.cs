/*
 * Requests details for a list of workflows by their ids.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Logic;

public class GetWorkflowDetailsToolRequest
{
    public List<Guid> WorkflowIds { get; set; } = new();
}
