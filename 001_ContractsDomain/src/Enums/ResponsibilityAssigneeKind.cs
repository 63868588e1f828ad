/*
 * Kinds of responsibility assignee; None is zero, the default.
 */
namespace Contracts.Domain.Enums;

public enum ResponsibilityAssigneeKind
{
    None,
    InternalTeamBucket,
    ZensaVexUser
}
