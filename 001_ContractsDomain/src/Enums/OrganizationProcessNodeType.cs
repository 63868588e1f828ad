/*
 * Process diagram node kinds: start, action, decision and end.
 */
namespace Contracts.Domain.Enums;

public enum OrganizationProcessNodeType
{
    Start,
    Action,
    Decision,
    End
}
