/*
 * Four owner software definition sections; Overview is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum OwnerSoftwareDefinitionSectionType
{
    Overview,
    Workflows,
    UserTypes,
    Definitions
}
