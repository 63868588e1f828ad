/*
 * Member visibility levels; Unknown is zero, the default when unset.
 */
namespace Contracts.Domain.Enums;

public enum Visibility
{
    Unknown,
    Public,
    Protected,
    Private,
    InternalOrPackage
}
