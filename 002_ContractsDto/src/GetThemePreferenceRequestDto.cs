/*
 * An empty request, and a response whose theme mode defaults to the enum's zero value.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class GetThemePreferenceRequestDto
{
}

public class GetThemePreferenceResponseDto
{
    public ThemeMode ThemeMode { get; set; }
}
