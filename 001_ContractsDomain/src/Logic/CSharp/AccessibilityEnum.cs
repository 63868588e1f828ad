/*
 * Accessibility levels with fixed numbers, from Unknown at zero to ProtectedInternal at five.
 */
namespace Contracts.Domain.Logic.CSharp;

public enum AccessibilityEnum
{
	Unknown = 0,

	Public = 1,

	Private = 2,

	Internal = 3,

	Protected = 4,

	ProtectedInternal = 5
}
