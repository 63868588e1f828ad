/*
 * Seven node kinds; View is zero and so is the default.
 */
namespace Contracts.Domain.Enums;

public enum NodeType
{
    View,
    Store,
    Manager,
    Engine,
    Accessor,
    Utility,
    Component
}
