/*
 * Five version phases in declared order; PlanFeatures is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum VersionCurrentPhase
{
    PlanFeatures,
    Mockups,
    PlanTasks,
    ImplementTasks,
    Deploy
}
