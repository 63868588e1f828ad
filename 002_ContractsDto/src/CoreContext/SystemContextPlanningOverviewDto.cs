/*
 * Groups planned workflow changes into implemented, new, updated and removed lists. All lists
 * start empty, while Overview may be null.
 */
namespace Contracts.Dto.CoreContext;

public class SystemContextPlanningOverviewDto
{
    public string? Overview { get; set; }
    public List<SimpleWorkflowDto> ImplementedWorkflows { get; set; } = [];
    public List<SimpleWorkflowDto> NewWorkflows { get; set; } = [];
    public List<WorkflowUpdateDiffDto> WorkflowUpdates { get; set; } = [];
    public List<SimpleWorkflowDto> WorkflowsToRemove { get; set; } = [];
}
