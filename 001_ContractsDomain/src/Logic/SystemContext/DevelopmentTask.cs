/*
 * Planning task subtype whose task type is always Development.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class DevelopmentTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.Development;
}
