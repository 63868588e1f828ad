/*
 * Explicitly numbered language choices; English, at zero, is the default.
 */
namespace Contracts.Domain.Enums;

public enum LanguagePreference
{
    English = 0,
    Chinese = 1,
    Spanish = 2,
}
