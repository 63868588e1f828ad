/*
 * Planning task subtype whose task type is always BugFix.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class BugFixTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.BugFix;
}
