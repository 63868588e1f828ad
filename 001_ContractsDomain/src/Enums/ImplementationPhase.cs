/*
 * Explicit numbers fix the phase order, from zero, exploring existing code, to six, Finished.
 */
namespace Contracts.Domain.Enums;

public enum ImplementationPhase
{
    ExploreExistingCode = 0,
    PlanningAccessors = 1,
    PlanningEnginesManagers = 2,
    PlanningStores = 3,
    PlanningComponents = 4,
    PlanningViews = 5,
    Finished = 6
}
