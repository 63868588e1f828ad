/*
 * Planning task subtype whose task type is always Refactor.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class RefactorTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.Refactor;
}
