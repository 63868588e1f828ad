/*
 * An empty request, and a response whose nullable language preference stays null until it is set.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class GetLanguagePreferenceRequestDto
{
}

public class GetLanguagePreferenceResponseDto
{
    public LanguagePreference? LanguagePreference { get; set; }
}
