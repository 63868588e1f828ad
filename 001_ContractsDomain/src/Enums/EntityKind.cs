/*
 * Two entity kinds; DatabaseEntity is zero and so is the default.
 */
namespace Contracts.Domain.Enums;

public enum EntityKind
{
    DatabaseEntity,
    LogicEntity
}
