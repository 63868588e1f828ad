/*
 * Carries only the chosen theme mode; no user or project ID is included.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class UpdateThemePreferenceRequestDto
{
    public ThemeMode ThemeMode { get; set; }
}
