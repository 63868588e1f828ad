/*
 * Theme choice; Dark is zero, so an unset value means dark.
 */
namespace Contracts.Domain.Enums;

public enum ThemeMode
{
    Dark,
    Light
}
