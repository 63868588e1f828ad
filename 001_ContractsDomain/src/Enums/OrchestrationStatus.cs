/*
 * Orchestration states, from NotStarted, the zero default, to Complete or Error.
 */
namespace Contracts.Domain.Enums;

public enum OrchestrationStatus
{
    NotStarted,
    InProgress,
    AwaitingExternalInput,
    Complete,
    Error
}
