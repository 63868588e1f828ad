/*
 * The request carries a user id. The response reports success, an optional error and an
 * organization list that starts empty.
 */
namespace Contracts.Dto;

public class ListSupabaseOrganizationsRequestDto
{
    public string UserId { get; set; } = string.Empty;
}

public class ListSupabaseOrganizationsResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<SupabaseOrganizationDto> Organizations { get; set; } = [];
}
