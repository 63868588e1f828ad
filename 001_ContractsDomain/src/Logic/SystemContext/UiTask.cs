/*
 * Planning task subtype whose task type is always Ui.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class UiTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.Ui;
}
